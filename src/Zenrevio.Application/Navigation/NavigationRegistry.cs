/*
 * Builds the fixed navigation list: a private constructor leaves CreateDefault as the only way to
 * make a registry, and it supplies sixteen NavigationItem entries in a set order.
 */
namespace Zenrevio.Application.Navigation;

public sealed class NavigationRegistry
{
    /// <summary>
    /// Private, so instances come only from CreateDefault inside this class.
    /// </summary>
    private NavigationRegistry(IReadOnlyList<NavigationItem> items) => Items = items;

    public IReadOnlyList<NavigationItem> Items { get; }

    /// <summary>
    /// Each call builds a new registry and list. Group keys pair with numbers consistently
    /// (Overview 0, System 1, Maintenance 2, Personalize 3), and the fourth argument is true for
    /// all entries. The eight entries whose seventh argument is true carry 0 to 7 in the last
    /// argument, each once, while the rest carry int.MaxValue; keep these pairings when adding
    /// entries. The tools and repair entries share one glyph string.
    /// </summary>
    public static NavigationRegistry CreateDefault() => new(
    [
        new NavigationItem("home", "NavHome", "\uE80F", true, "NavGroupOverview", 0, true, 0),
        new NavigationItem("setup", "NavSetup", "\uE71B", true, "NavGroupOverview", 0, false, int.MaxValue),
        new NavigationItem("apps", "NavApps", "\uE71D", true, "NavGroupSystem", 1, false, int.MaxValue),
        new NavigationItem("drivers", "NavDrivers", "\uE950", true, "NavGroupSystem", 1, false, int.MaxValue),
        new NavigationItem("information", "NavInformation", "\uE946", true, "NavGroupSystem", 1, false, int.MaxValue),
        new NavigationItem("sensors", "NavSensors", "\uE9D9", true, "NavGroupSystem", 1, true, 5),
        new NavigationItem("games", "NavGames", "\uE7FC", true, "NavGroupSystem", 1, true, 1),
        new NavigationItem("performance", "NavPerformance", "\uE945", true, "NavGroupSystem", 1, false, int.MaxValue),
        new NavigationItem("tools", "NavTools", "\uE90F", true, "NavGroupSystem", 1, false, int.MaxValue),
        new NavigationItem("optimization", "NavOptimization", "\uE9CA", true, "NavGroupMaintenance", 2, true, 2),
        new NavigationItem("cleanup", "NavCleanup", "\uE74D", true, "NavGroupMaintenance", 2, true, 3),
        new NavigationItem("startup", "NavStartup", "\uE8FB", true, "NavGroupMaintenance", 2, false, int.MaxValue),
        new NavigationItem("health", "NavHealth", "\uE83D", true, "NavGroupMaintenance", 2, false, int.MaxValue),
        new NavigationItem("repair", "NavRepair", "\uE90F", true, "NavGroupMaintenance", 2, true, 4),
        new NavigationItem("changes", "NavChanges", "\uE81C", true, "NavGroupMaintenance", 2, true, 6),
        new NavigationItem("settings", "NavSettings", "\uE713", true, "NavGroupPersonalize", 3, true, 7)
    ]);
}
