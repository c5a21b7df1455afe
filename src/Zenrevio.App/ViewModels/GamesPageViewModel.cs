/*
 * Drives the Games page. On the first activation it scans the installed games, reads total play
 * time per process and the power plans, and copies the saved auto-profile rules into an editable
 * list. ShowGames builds the sorted game list from the cached scan and rebuilds it on each
 * language change. Edited rules reach the settings only through SaveRulesAsync, after validation.
 * Failed or refused actions are reported through the notification center.
 */
using System.Collections.ObjectModel;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Application.Profiles;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App.ViewModels;

/// <summary>
/// The installed games with their play time, and the auto-profile rules. The rules are saved in the
/// settings, where the running GameSessionTracker reads them.
/// </summary>
public sealed class GamesPageViewModel : PageViewModel
{
    private readonly IGameLibraryService library;
    private readonly GameSessionStore sessions;
    private readonly IApplicationControlService control;
    private readonly IPowerManagementService power;
    private readonly SettingsUpdateService settingsUpdate;
    private readonly AppState state;
    private readonly NotificationCenter notifications;
    /// <summary>
    /// The results of the last scan are kept so that ShowGames can rebuild the list on a language
    /// change without scanning again.
    /// </summary>
    private IReadOnlyList<GameInfo> scannedGames = [];
    private IReadOnlyList<(string ProcessName, TimeSpan Total)> playTimes = [];
    private IReadOnlyList<PowerPlanInfo> powerPlans = [];
    private bool isBusy;
    /// <summary>
    /// Set only after a scan succeeds. Until then each activation retries the scan, and ShowGames
    /// does nothing.
    /// </summary>
    private bool hasLoaded;
    private string statusText;

    public GamesPageViewModel(
        LocalizationService localization,
        IGameLibraryService library,
        GameSessionStore sessions,
        IApplicationControlService control,
        IPowerManagementService power,
        SettingsUpdateService settingsUpdate,
        AppState state,
        NotificationCenter notifications)
        : base(localization, "NavGames")
    {
        this.library = library;
        this.sessions = sessions;
        this.control = control;
        this.power = power;
        this.settingsUpdate = settingsUpdate;
        this.state = state;
        this.notifications = notifications;
        statusText = localization["NotAnalyzed"];
        // Refresh and save are both disabled while a refresh runs. The IsBusy setter tells both
        // commands to ask again.
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => !IsBusy);
        LaunchCommand = new AsyncRelayCommand(item => LaunchAsync(item as GameItem), item => item is GameItem);
        OpenFolderCommand = new AsyncRelayCommand(item => OpenFolderAsync(item as GameItem), item => item is GameItem);
        AddRuleCommand = new RelayCommand(item => AddRule(item as GameItem));
        // Removing a rule edits only the in-memory list. The saved rules change only when
        // SaveRulesCommand runs.
        RemoveRuleCommand = new RelayCommand(item => Rules.Remove((AutoProfileRuleItem)item!), item => item is AutoProfileRuleItem);
        SaveRulesCommand = new AsyncRelayCommand(_ => SaveRulesAsync(), _ => !IsBusy);
        // The handler stays subscribed for the object's lifetime and rebuilds the play-time texts
        // with the new language's formats.
        localization.PropertyChanged += (_, _) => ShowGames();
    }

    public ObservableCollection<GameItem> Games { get; } = [];
    public ObservableCollection<AutoProfileRuleItem> Rules { get; } = [];
    public IReadOnlyList<PowerPlanInfo> PowerPlans { get => powerPlans; private set => SetProperty(ref powerPlans, value); }
    public bool HasGames => Games.Count > 0;
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
                SaveRulesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    public AsyncRelayCommand RefreshCommand { get; }
    /// <summary>Takes a GameItem.</summary>
    public AsyncRelayCommand LaunchCommand { get; }
    /// <summary>Takes a GameItem.</summary>
    public AsyncRelayCommand OpenFolderCommand { get; }
    /// <summary>Adds a rule for the GameItem given, or an empty one.</summary>
    public RelayCommand AddRuleCommand { get; }
    /// <summary>Takes an AutoProfileRuleItem.</summary>
    public RelayCommand RemoveRuleCommand { get; }
    public AsyncRelayCommand SaveRulesCommand { get; }

    public override async Task ActivateAsync()
    {
        if (!hasLoaded)
        {
            await RefreshAsync();
        }
    }

    private async Task RefreshAsync()
    {
        // A second call while a scan is running returns at once instead of queuing.
        if (IsBusy) return;
        IsBusy = true;
        StatusText = Localization["Loading"];
        try
        {
            scannedGames = await library.ScanAsync(CancellationToken.None);
            playTimes = await Task.Run(() => sessions.TotalsSince(DateTimeOffset.MinValue));
            PowerPlans = await power.GetPlansAsync(CancellationToken.None);
            // Refreshing replaces the rule list with the saved settings, so unsaved rule edits are
            // lost.
            Rules.Clear();
            foreach (var rule in state.Settings.AutoProfiles)
            {
                Rules.Add(new AutoProfileRuleItem(rule));
            }

            hasLoaded = true;
            ShowGames();
        }
        catch (Exception)
        {
            // If no scan has succeeded yet, hasLoaded stays false and the next activation tries
            // again.
            StatusText = Localization["AnalysisFailed"];
            notifications.Publish(Title, Localization["AnalysisFailed"], NotificationLevel.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ShowGames()
    {
        if (!hasLoaded) return;
        Games.Clear();
        foreach (var game in scannedGames.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var processName = GameProcessName.Normalize(game.ProcessName);
            // Session totals are matched on the normalized process name and summed. For example, 2
            // h and 30 min give 2.5 h, while zero ticks shows a dash.
            var played = playTimes.Where(entry => entry.ProcessName == processName).Sum(entry => entry.Total.Ticks);
            Games.Add(new GameItem(game, played == 0 ? "—" : FormatDuration(TimeSpan.FromTicks(played))));
        }

        StatusText = string.Format(Localization["ItemCountFormat"], Games.Count);
        OnPropertyChanged(nameof(HasGames));
    }

    private async Task LaunchAsync(GameItem? item)
    {
        // If there is no item, or no matching .exe under the install folder, the result is a
        // refused one with the code executable-not-found. It is reported like a failed launch.
        var executable = item is null ? null : FindExecutable(item.Game);
        var result = executable is null
            ? new ServiceActionResult(false, "executable-not-found")
            : await control.LaunchAsync(executable, CancellationToken.None);
        if (!result.Accepted)
        {
            notifications.Publish(Title, Localization["ActionFailed"], NotificationLevel.Warning);
        }
    }

    private async Task OpenFolderAsync(GameItem? item)
    {
        if (item is null) return;
        // The folder is opened even when no executable is found, with an empty string passed in
        // its place.
        var result = await control.OpenLocationAsync(item.Game.InstallPath, FindExecutable(item.Game) ?? string.Empty, CancellationToken.None);
        if (!result.Accepted)
        {
            notifications.Publish(Title, Localization["ActionFailed"], NotificationLevel.Warning);
        }
    }

    /// <summary>
    /// A new rule takes the game's process name (empty without an item) and the first loaded power
    /// plan's id (Guid.Empty if none was loaded). It is not saved until SaveRulesAsync runs.
    /// </summary>
    private void AddRule(GameItem? item) => Rules.Add(new AutoProfileRuleItem(new AutoProfileRule(
        item?.Game.ProcessName ?? string.Empty,
        PowerPlans.FirstOrDefault()?.Id ?? Guid.Empty)));

    private async Task SaveRulesAsync()
    {
        // ToRule trims each item. The whole set is checked before anything is written, and an
        // invalid set leaves the settings unchanged.
        var rules = Rules.Select(rule => rule.ToRule()).ToArray();
        if (!AutoProfileRuleValidator.IsValid(rules))
        {
            StatusText = Localization["GamesRulesInvalid"];
            notifications.Publish(Title, StatusText, NotificationLevel.Warning);
            return;
        }

        try
        {
            await settingsUpdate.UpdateAsync(settings => settings with { AutoProfiles = rules }, CancellationToken.None);
            StatusText = Localization["GamesRulesSaved"];
            notifications.Publish(Title, StatusText, NotificationLevel.Success);
        }
        catch (Exception)
        {
            StatusText = Localization["SaveFailed"];
            notifications.Publish(Title, StatusText, NotificationLevel.Error);
        }
    }

    // Launchers name the game's process, not its path: the executable is looked for under the install folder.
    private static string? FindExecutable(GameInfo game)
    {
        if (string.IsNullOrWhiteSpace(game.ProcessName) || !Directory.Exists(game.InstallPath)) return null;
        // The search recurses at most 3 levels below the install folder, skips folders it cannot
        // read and ignores case. The first match wins.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 3,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };
        return Directory.EnumerateFiles(game.InstallPath, GameProcessName.Normalize(game.ProcessName) + ".exe", options).FirstOrDefault();
    }

    /// <summary>
    /// From one hour up it shows hours and minutes, so 2 h 05 min passes 2 and 5. Below an hour it
    /// shows whole minutes with a minimum of 1, so 20 seconds passes 1.
    /// </summary>
    private string FormatDuration(TimeSpan length)
        => length.TotalHours >= 1
            ? string.Format(Localization["DurationHoursMinutesFormat"], (int)length.TotalHours, length.Minutes)
            : string.Format(Localization["DurationMinutesFormat"], Math.Max(1, (int)length.TotalMinutes));
}

/// <summary>An installed game and its total play time.</summary>
public sealed record GameItem(GameInfo Game, string PlayTimeText)
{
    public string Name => Game.Name;
    public string Launcher => Game.Launcher;
}

/// <summary>An auto-profile rule as edited on the Games page.</summary>
public sealed class AutoProfileRuleItem(AutoProfileRule rule) : ObservableObject
{
    private string processName = rule.ProcessName;
    private Guid powerPlanId = rule.PowerPlanId;
    private bool relieveMemory = rule.RelieveMemory;
    private bool enabled = rule.Enabled;

    public string ProcessName { get => processName; set => SetProperty(ref processName, value ?? string.Empty); }
    public Guid PowerPlanId { get => powerPlanId; set => SetProperty(ref powerPlanId, value); }
    public bool RelieveMemory { get => relieveMemory; set => SetProperty(ref relieveMemory, value); }
    public bool Enabled { get => enabled; set => SetProperty(ref enabled, value); }

    /// <summary>
    /// Only the process name is trimmed. The other values pass through as edited.
    /// </summary>
    public AutoProfileRule ToRule() => new(ProcessName.Trim(), PowerPlanId, RelieveMemory, Enabled);
}
