/*
 * Builds the palette's flat, localized list of entries and answers searches over it. Create turns
 * the available navigation pages and all tools into entries, passing each resource key through the
 * given text lookup. WithSettings returns a new index with the setting entries appended and leaves
 * the old index untouched. Search ranks entries against a query, and Resolve finds an entry by its
 * history key.
 */
using Zenrevio.Application.Navigation;

namespace Zenrevio.App.Services;

/// <summary>One result of the command palette: a page, a tool or a setting (optimization), in the current language.</summary>
public sealed record CommandPaletteEntry(
    CommandPaletteItemKind Kind,
    string ActionId,
    string Title,
    string Description,
    string GroupTitle,
    string Glyph)
{
    /// <summary>The key the recent-command history keeps.</summary>
    public string PersistentKey => Kind + ":" + ActionId;
}

/// <summary>The searchable pages, tools and settings of the command palette.</summary>
public sealed class CommandPaletteIndex
{
    private const string SettingGlyph = "\uE713";
    private readonly IReadOnlyList<CommandPaletteEntry> entries;

    private CommandPaletteIndex(IReadOnlyList<CommandPaletteEntry> entries) => this.entries = entries;

    public static CommandPaletteIndex Create(
        IReadOnlyList<NavigationItem> navigationItems,
        IReadOnlyList<WindowsToolDefinition> tools,
        Func<string, string> text)
    {
        var pages = navigationItems
            .Where(item => item.IsAvailable)
            .Select(item => new CommandPaletteEntry(
                CommandPaletteItemKind.Page, item.Id, text(item.ResourceKey), text(item.GroupKey), text("PaletteGroupPages"), item.Glyph));
        var toolEntries = tools.Select(tool => new CommandPaletteEntry(
            CommandPaletteItemKind.Tool, tool.Id, text(tool.TitleKey), text(tool.DescriptionKey), text("PaletteGroupTools"), tool.Glyph));
        // Pages come before tools, and WithSettings puts settings last. An empty query shows
        // entries in this order.
        return new CommandPaletteIndex([.. pages, .. toolEntries]);
    }

    public CommandPaletteIndex WithSettings(
        IReadOnlyList<(string Id, string Name, string Description)> settings,
        Func<string, string> text) => new([
            .. entries,
            .. settings.Select(setting => new CommandPaletteEntry(
                CommandPaletteItemKind.Setting, setting.Id, text(setting.Name), text(setting.Description), text("PaletteGroupSettings"), SettingGlyph))
        ]);

    /// <summary>Titles that start with the query first, then titles and descriptions that contain it; without a query, the first entries.</summary>
    public IReadOnlyList<CommandPaletteEntry> Search(string query, int max)
    {
        var text = query.Trim();
        if (text.Length == 0)
        {
            return entries.Take(max).ToArray();
        }

        // For the query "dis", the title "Disk cleanup" ranks 0, "Check disk" ranks 1, and an
        // entry whose description alone contains it ranks 2. Rank -1 drops the entry. OrderBy is
        // stable, so entries of equal rank keep their list order.
        return entries
            .Select(entry => (Entry: entry, Rank: entry.Title.StartsWith(text, StringComparison.CurrentCultureIgnoreCase) ? 0
                : entry.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase) ? 1
                : entry.Description.Contains(text, StringComparison.CurrentCultureIgnoreCase) ? 2
                : -1))
            .Where(match => match.Rank >= 0)
            .OrderBy(match => match.Rank)
            .Take(max)
            .Select(match => match.Entry)
            .ToArray();
    }

    /// <summary>
    /// Compares Kind:ActionId ordinally. A saved key with no current entry, such as a page that is
    /// no longer available, gives null.
    /// </summary>
    public CommandPaletteEntry? Resolve(string persistentKey) =>
        entries.FirstOrDefault(entry => string.Equals(entry.PersistentKey, persistentKey, StringComparison.Ordinal));
}
