/*
 * Drives the main window: navigation between page view models, the searchable command center and
 * its recent-command list. Navigation items come from the registry and map by id to the injected
 * pages; selecting one deactivates the old page and activates the new one. The command index is
 * built from pages, Windows tools and optimization setting keys, and is rebuilt whenever the
 * language changes. Running a command records it in a three-entry recent list that is saved into
 * user settings through SettingsUpdateService and restored from AppState.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Windows.Data;
using Zenrevio.Application.Navigation;
using Zenrevio.App.Services;
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App.ViewModels;

public sealed class ShellViewModel : ObservableObject
{
    private readonly Dictionary<string, PageViewModel> pages;
    private readonly LocalizationService localization;
    private readonly IWindowsToolsService toolsService;
    private readonly AppState state;
    private readonly SettingsUpdateService settingsUpdate;
    private readonly OptimizationPageViewModel optimizationPage;
    /// <summary>
    /// Replaced rather than mutated, so each language change swaps in a fully relocalized index.
    /// </summary>
    private CommandPaletteIndex commandIndex;
    private PageViewModel currentPage;
    private NavigationItemViewModel selectedNavigation;
    private string commandQuery = string.Empty;
    private bool isCommandCenterOpen;
    private CommandPaletteEntry selectedCommandResult;

    public ShellViewModel(
        NavigationRegistry registry,
        LocalizationService localization,
        HomePageViewModel home,
        SetupPageViewModel setup,
        ApplicationsPageViewModel applications,
        DriversPageViewModel drivers,
        InformationPageViewModel information,
        SensorsPageViewModel sensors,
        GamesPageViewModel games,
        PerformancePageViewModel performance,
        ToolsPageViewModel tools,
        OptimizationPageViewModel optimization,
        CleanupPageViewModel cleanup,
        StartupPageViewModel startup,
        SystemHealthPageViewModel health,
        RepairPageViewModel repair,
        ChangeLogPageViewModel changes,
        SettingsPageViewModel settings,
        IWindowsToolsService toolsService,
        NotificationCenter notifications,
        AppState state,
        SettingsUpdateService settingsUpdate)
    {
        this.localization = localization;
        this.toolsService = toolsService;
        this.state = state;
        this.settingsUpdate = settingsUpdate;
        optimizationPage = optimization;
        // Every registry item gets a wrapper; the dock list below is a filtered, reordered subset
        // that shares the same instances.
        Navigation = new ObservableCollection<NavigationItemViewModel>(registry.Items.Select(item => new NavigationItemViewModel(item, localization)));
        PrimaryNavigation = new ObservableCollection<NavigationItemViewModel>(Navigation
            .Where(item => item.Item.IsDockPinned)
            .OrderBy(item => item.Item.DockOrder));
        CommandResults = [];
        // Results are grouped by GroupTitle through the default view, so the view has to exist
        // before any result is added.
        CommandResultsView = CollectionViewSource.GetDefaultView(CommandResults);
        CommandResultsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CommandPaletteEntry.GroupTitle)));
        RecentCommands = [];
        // Page entries, tool entries and optimization setting entries share one index; titles come
        // from localized resource keys.
        commandIndex = CommandPaletteIndex
            .Create(registry.Items, toolsService.Tools, key => localization[key])
            .WithSettings(WindowsOptimizationService.CatalogKeys, key => localization[key]);
        // Both calls read commandIndex, so they must come after it is built.
        RefreshCommandResults();
        RestoreRecentCommands();
        // Keys must match NavigationItem ids; a navigation item with no entry here can still be
        // selected but leaves the current page unchanged.
        pages = new Dictionary<string, PageViewModel>(StringComparer.Ordinal)
        {
            ["home"] = home,
            ["setup"] = setup,
            ["apps"] = applications,
            ["drivers"] = drivers,
            ["information"] = information,
            ["sensors"] = sensors,
            ["games"] = games,
            ["performance"] = performance,
            ["tools"] = tools,
            ["optimization"] = optimization,
            ["cleanup"] = cleanup,
            ["startup"] = startup,
            ["health"] = health,
            ["repair"] = repair,
            ["changes"] = changes,
            ["settings"] = settings
        };
        // The startup page is set through the fields, not the properties, so no page is
        // deactivated and no change notices are raised during construction. Single throws if the
        // registry lacks a performance item.
        currentPage = performance;
        selectedNavigation = Navigation.Single(item => item.Id == "performance");
        // Activation is started but not awaited; the constructor returns while the page loads.
        _ = currentPage.ActivateAsync();
        Notifications = notifications;
        NavigateCommand = new RelayCommand(parameter =>
        {
            NavigateTo(parameter as string);
        });
        OpenCommandCenterCommand = new RelayCommand(_ => IsCommandCenterOpen = true);
        CloseCommandCenterCommand = new RelayCommand(_ => IsCommandCenterOpen = false);
        ExecuteCommandResultCommand = new RelayCommand(ExecuteCommandResult);
        DismissNotificationCommand = new RelayCommand(parameter =>
        {
            if (parameter is Guid id)
            {
                notifications.Dismiss(id);
            }
        });
        // On a language change the index is rebuilt first, so recent keys resolve to freshly
        // titled entries and the current query is searched again.
        localization.PropertyChanged += (_, _) =>
        {
            commandIndex = CommandPaletteIndex
                .Create(registry.Items, toolsService.Tools, key => localization[key])
                .WithSettings(WindowsOptimizationService.CatalogKeys, key => localization[key]);
            RestoreRecentCommands();
            RefreshCommandResults();
        };
    }

    public ObservableCollection<NavigationItemViewModel> Navigation { get; }
    public ObservableCollection<NavigationItemViewModel> PrimaryNavigation { get; }
    public ObservableCollection<CommandPaletteEntry> CommandResults { get; }
    public ICollectionView CommandResultsView { get; }
    public ObservableCollection<CommandPaletteEntry> RecentCommands { get; }
    public NotificationCenter Notifications { get; }
    public string WindowsProductName => WindowsSystemInformationService.ResolveWindowsProductName(Environment.OSVersion.Version);
    public RelayCommand NavigateCommand { get; }
    public RelayCommand OpenCommandCenterCommand { get; }
    public RelayCommand CloseCommandCenterCommand { get; }
    public RelayCommand ExecuteCommandResultCommand { get; }
    public RelayCommand DismissNotificationCommand { get; }

    public string CommandQuery
    {
        get => commandQuery;
        set
        {
            // A null query is stored as empty, and results are rebuilt only when the text actually
            // changed.
            if (SetProperty(ref commandQuery, value ?? string.Empty))
            {
                RefreshCommandResults();
            }
        }
    }

    public bool IsCommandCenterOpen
    {
        get => isCommandCenterOpen;
        set
        {
            // Only opening resets the highlight to the top result; closing leaves the selection as
            // it is.
            if (SetProperty(ref isCommandCenterOpen, value) && value)
            {
                SelectedCommandResult = CommandResults.FirstOrDefault();
            }
        }
    }

    public CommandPaletteEntry SelectedCommandResult
    {
        get => selectedCommandResult;
        set => SetProperty(ref selectedCommandResult, value);
    }

    public NavigationItemViewModel SelectedNavigation
    {
        get => selectedNavigation;
        set
        {
            // The selection changes even when no page matches the id; the page switch happens only
            // when one does.
            if (SetProperty(ref selectedNavigation, value) &&
                value is not null &&
                pages.TryGetValue(value.Id, out PageViewModel page))
            {
                OnPropertyChanged(nameof(SelectedDockNavigation));
                // Reselecting the page already shown skips deactivation, but activation still runs
                // again.
                if (!ReferenceEquals(CurrentPage, page))
                {
                    CurrentPage.OnDeactivated();
                }

                CurrentPage = page;
                _ = page.ActivateAsync();
            }
        }
    }

    public NavigationItemViewModel SelectedDockNavigation
    {
        // Returns null for items not pinned to the dock, so the dock shows no highlight while such
        // a page is open.
        get => selectedNavigation?.Item.IsDockPinned == true ? selectedNavigation : null;
        set
        {
            // A null written back by the dock when its highlight clears is ignored, keeping the
            // real selection.
            if (value is not null)
            {
                SelectedNavigation = value;
            }
        }
    }

    public PageViewModel CurrentPage
    {
        get => currentPage;
        private set => SetProperty(ref currentPage, value);
    }

    /// <summary>
    /// Unknown or null ids match nothing and leave the selection unchanged.
    /// </summary>
    public void NavigateTo(string id)
    {
        NavigationItemViewModel match = Navigation.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        if (match is not null)
        {
            SelectedNavigation = match;
        }
    }

    /// <summary>
    /// Moves the highlight with wrap-around. With 5 results and index 4, offset +1 gives (4+1+5)%5
    /// = 0; with index 0, offset -1 gives (0-1+5)%5 = 4. With no highlight, a negative offset jumps
    /// to the last result and any other offset to the first.
    /// </summary>
    public void MoveCommandSelection(int offset)
    {
        if (CommandResults.Count == 0)
        {
            SelectedCommandResult = null;
            return;
        }

        int currentIndex = SelectedCommandResult is null
            ? -1
            : CommandResults.IndexOf(SelectedCommandResult);
        int nextIndex = currentIndex < 0
            ? offset < 0 ? CommandResults.Count - 1 : 0
            : (currentIndex + offset + CommandResults.Count) % CommandResults.Count;
        SelectedCommandResult = CommandResults[nextIndex];
    }

    private void ExecuteCommandResult(object parameter)
    {
        // An explicit parameter, such as a clicked item, wins over the keyboard highlight; failing
        // both, the top result runs.
        CommandPaletteEntry result = parameter as CommandPaletteEntry ?? SelectedCommandResult ?? CommandResults.FirstOrDefault();
        if (result is null)
        {
            return;
        }
        TrackRecentCommand(result);

        // Clearing the query rebuilds the unfiltered list, so the next opening starts fresh.
        CommandQuery = string.Empty;
        IsCommandCenterOpen = false;
        // For page entries ActionId is a navigation id.
        if (result.Kind == CommandPaletteItemKind.Page)
        {
            NavigateTo(result.ActionId);
            return;
        }

        // Settings live on the optimization page, which is opened first and then asked to show the
        // tweak by its title.
        if (result.Kind == CommandPaletteItemKind.Setting)
        {
            NavigateTo("optimization");
            _ = optimizationPage.ShowTweakAsync(result.Title);
            return;
        }

        // Any other kind is treated as a tool id; a failed launch produces an error notification.
        if (!toolsService.Launch(result.ActionId))
        {
            Notifications.Publish(localization["CommandCenterTitle"], localization["CommandLaunchFailed"], NotificationLevel.Error);
        }
    }

    private void RefreshCommandResults()
    {
        CommandResults.Clear();
        // At most 8 matches are kept, and the highlight returns to the first one.
        foreach (CommandPaletteEntry result in commandIndex.Search(commandQuery, 8))
        {
            CommandResults.Add(result);
        }
        SelectedCommandResult = CommandResults.FirstOrDefault();
    }

    /// <summary>
    /// Moves the entry to the front, removing an earlier copy with the same kind and ActionId. For
    /// example, running B with recents [A, B, C] gives [B, A, C], and running D next gives [D, B,
    /// A]; anything beyond three is dropped from the end.
    /// </summary>
    private void TrackRecentCommand(CommandPaletteEntry result)
    {
        CommandPaletteEntry existing = RecentCommands.FirstOrDefault(item =>
            item.Kind == result.Kind &&
            string.Equals(item.ActionId, result.ActionId, StringComparison.Ordinal));
        if (existing is not null)
        {
            RecentCommands.Remove(existing);
        }

        RecentCommands.Insert(0, result);
        while (RecentCommands.Count > 3)
        {
            RecentCommands.RemoveAt(RecentCommands.Count - 1);
        }
        string[] history = [.. RecentCommands.Select(item => item.PersistentKey)];
        // Saving is started without awaiting, so the palette closes without waiting on disk.
        _ = PersistCommandHistoryAsync(history);
    }

    /// <summary>
    /// Rebuilds the recent list from saved keys in saved order, skipping any key the current index
    /// cannot resolve.
    /// </summary>
    private void RestoreRecentCommands()
    {
        RecentCommands.Clear();
        foreach (string key in state.Settings.CommandHistory)
        {
            CommandPaletteEntry entry = commandIndex.Resolve(key);
            if (entry is not null)
            {
                RecentCommands.Add(entry);
            }
        }
    }

    /// <summary>
    /// Any exception from the save is caught and discarded; the in-memory recent list is kept
    /// either way.
    /// </summary>
    private async Task PersistCommandHistoryAsync(string[] history)
    {
        try
        {
            await settingsUpdate.UpdateAsync(settings => settings with { CommandHistory = history }, CancellationToken.None);
        }
        catch (Exception)
        {
        }
    }
}
