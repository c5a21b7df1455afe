/*
 * Drives a page that switches between two lists: detected optimizations, which can be applied,
 * undone or undone all at once, and system services, which can be started, stopped, restarted or
 * given a different start mode. It also shows a memory panel with a manual relief action and
 * auto-relief settings. LoadItemsAsync fills the lookup dictionaries and cached lists that
 * PerformActionAsync, the search and category filter, and the per-item service commands read
 * later. IsServiceMode selects the branch in nearly every member, so each mode change is followed
 * by a burst of property notifications and a reload.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;
using Zenrevio.App.Services;

namespace Zenrevio.App.ViewModels;
public sealed class OptimizationPageViewModel : ModulePageViewModel
{
    private readonly IOptimizationService service;
    private readonly IWindowsServiceManagementService windowsServices;
    private readonly AppState state;
    private readonly IConfirmationService confirmation;
    private readonly IMemoryReliefService? memoryRelief;
    private readonly SettingsUpdateService? settingsUpdate;
    /// <summary>
    /// Filled from the last service load and keyed by service name, ignoring case.
    /// PerformActionAsync uses it to decide whether a toggle means stop or start.
    /// </summary>
    private readonly Dictionary<string, bool> serviceRunningStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only the services whose start mode text parsed. Services missing here cannot have
    /// their start mode cycled.
    /// </summary>
    private readonly Dictionary<string, WindowsServiceStartMode> serviceStartModes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by optimization id with exact case. It is rebuilt on each optimization load, and a
    /// later duplicate id overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<string, OptimizationDefinition> optimizationDefinitions = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached result of the last detection, so search and category changes can rebuild items
    /// without detecting again.
    /// </summary>
    private IReadOnlyList<OptimizationDefinition> detectedOptimizations = [];
    private CategoryFilterOption? selectedCategoryFilter;
    private IReadOnlyList<CategoryFilterOption> categoryFilters = [];
    private AsyncRelayCommand? switchOptimizationModeCommand;
    private AsyncRelayCommand? undoAllOptimizationsCommand;
    private AsyncRelayCommand? restartExplorerCommand;
    private bool needsExplorerRestart;
    private AsyncRelayCommand? restartServiceCommand;
    private AsyncRelayCommand? cycleServiceStartModeCommand;
    private AsyncRelayCommand? relieveMemoryCommand;
    /// <summary>
    /// The dash is shown until the first snapshot arrives.
    /// </summary>
    private string memoryUsedText = "—";
    private string memoryAvailableText = "—";
    private string memoryCachedText = "—";
    private string memoryCompressedText = "—";
    private string memoryLoadText = "—";
    private string memoryResultText = string.Empty;
    private bool isMemoryBusy;
    private const string AllCategories = "all";
    /// <summary>
    /// These options match the 80–95 range that SetMemoryAutoReliefThresholdAsync accepts.
    /// </summary>
    public override IReadOnlyList<int> MemoryThresholdOptions { get; } = [80, 85, 90, 95];

    public OptimizationPageViewModel(LocalizationService localization, NotificationCenter notifications, IOptimizationService service, IWindowsServiceManagementService windowsServices, AppState state, IConfirmationService confirmation, IMemoryReliefService? memoryRelief = null, SettingsUpdateService? settingsUpdate = null) : base(localization, notifications, "NavOptimization", "OptimizationDescription", "ActionApply", "ActionUndo")
    {
        this.service = service;
        this.windowsServices = windowsServices;
        this.state = state;
        this.confirmation = confirmation;
        this.memoryRelief = memoryRelief;
        this.settingsUpdate = settingsUpdate;
        // Grouping is set up here so the first load is already grouped by category.
        UpdateItemGrouping();
        memoryResultText = Text("MemoryReliefNotRun");
        // This handler also refreshes the memory bindings, because their getters read
        // state.Settings directly and only change after a settings update raises this event.
        state.SettingsChanged += (_, _) =>
        {
            // Service mode is an advanced administrator action; if the toggle
            // is turned off while it is active, fall back to optimizations.
            if (!state.Settings.ShowAdvancedFeatures && IsServiceMode)
            {
                IsServiceMode = false;
                UpdateItemGrouping();
                OnPropertyChanged(nameof(UseOptimizationItemLayout));
                OnPropertyChanged(nameof(ActionVisibility));
                OnPropertyChanged(nameof(UndoVisibility));
                // An empty property name tells bindings that every property may have changed.
                OnPropertyChanged(string.Empty);
                // The returned task is not awaited, so the reload runs on after the handler
                // returns.
                ReloadAsync();
            }
            OnPropertyChanged(nameof(SecondaryActionVisibility));
            OnPropertyChanged(nameof(SecondaryActionLabel));
            OnPropertyChanged(nameof(IsMemoryAutoReliefEnabled));
            OnPropertyChanged(nameof(MemoryAutoReliefThresholdPercent));
        };
    }

    public bool IsServiceMode { get; private set; }
    public override bool UseOptimizationItemLayout => !IsServiceMode;

    // The services/optimizations toggle is an administrator action, so it is
    // hidden unless advanced features are shown and administrator actions are allowed.
    public override Visibility SecondaryActionVisibility
        => state.Settings.ShowAdvancedFeatures && DistributionPolicy.AllowsAdministratorActions
            ? Visibility.Visible
            : Visibility.Collapsed;

    public override string SecondaryActionLabel
        => Text(IsServiceMode ? "ShowOptimizations" : "ShowServices");

    public override ICommand SecondaryActionCommand
        => switchOptimizationModeCommand ??= new AsyncRelayCommand(_ => SwitchOptimizationModeAsync(), _ => !IsBusy && state.Settings.ShowAdvancedFeatures);
    public override string ActionLabel => Text(IsServiceMode ? "ActionToggleService" : "ActionApply");

    public override string UndoLabel => Text(IsServiceMode ? "ActionRestoreStartMode" : "ActionUndo");
    public override Visibility ActionVisibility => IsServiceMode ? base.ActionVisibility : Visibility.Collapsed;
    public override Visibility SearchVisibility => IsServiceMode
        ? Visibility.Collapsed
        : Visibility.Visible;
    public override Visibility SearchButtonVisibility
        => Visibility.Collapsed;
    public override Visibility CategoryFilterVisibility
        => !IsServiceMode && categoryFilters.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    public override IReadOnlyList<CategoryFilterOption> CategoryFilters => categoryFilters;
    public override CategoryFilterOption? SelectedCategoryFilter
    {
        get => selectedCategoryFilter;
        set
        {
            // The filter only changes which cached items are shown, so it goes through the search
            // path and does not detect again.
            if (SetProperty(ref selectedCategoryFilter, value))
                OnSearchQueryChanged();
        }
    }
    protected override string CompletionMessage(ServiceActionResult result)
        => result.RequiresRestart ? Text("OptimizationRestartRequired") : base.CompletionMessage(result);

    public override Visibility UndoVisibility => IsServiceMode ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Stays hidden in optimization mode until at least one loaded definition reports a backup to
    /// undo.
    /// </summary>
    public override Visibility TertiaryActionVisibility
        => IsServiceMode || !optimizationDefinitions.Values.Any(item => item.HasBackup)
            ? Visibility.Collapsed
            : Visibility.Visible;
    public override string TertiaryActionLabel => Text("OptimizationUndoAll");
    public override ICommand TertiaryActionCommand
        => undoAllOptimizationsCommand ??= new AsyncRelayCommand(_ => UndoAllOptimizationsAsync(), _ => !IsBusy);

    // Some optimizations change folder/shell settings Explorer only reads at
    // startup, so after applying or undoing one we offer an explicit restart.
    // Restarting Explorer disturbs the whole desktop (taskbar, wallpaper),
    // so it must be a deliberate user action, never automatic. Visible only
    // after such a change, and only in optimization mode.
    public override Visibility QuaternaryActionVisibility
        => IsServiceMode || !needsExplorerRestart
            ? Visibility.Collapsed
            : Visibility.Visible;
    public override string QuaternaryActionLabel => Text("RestartExplorer");
    public override ICommand QuaternaryActionCommand
        => restartExplorerCommand ??= new AsyncRelayCommand(_ => RestartExplorerAsync(), _ => !IsBusy);
    // Service mode moves the row action into a second row; expose Undo and
    // Restart as dedicated item buttons only in that mode.
    public override Visibility ItemUndoVisibility => UndoVisibility;
    public override Visibility ExtraItemActionVisibility
        => IsServiceMode ? Visibility.Visible : Visibility.Collapsed;
    public override string ExtraItemActionLabel => Text("ActionRestart");
    public override ICommand ExtraItemActionCommand
        => restartServiceCommand ??= new AsyncRelayCommand(item => RestartServiceAsync(item as ModuleItemViewModel), item => !IsBusy && (item as ModuleItemViewModel)?.CanAct == true);
    public override Visibility MoreItemActionVisibility
        => IsServiceMode ? Visibility.Visible : Visibility.Collapsed;
    public override string MoreItemActionLabel => Text("ActionChangeStartMode");
    public override ICommand MoreItemActionCommand
        => cycleServiceStartModeCommand ??= new AsyncRelayCommand(item => CycleServiceStartModeAsync(item as ModuleItemViewModel), item => !IsBusy && (item as ModuleItemViewModel)?.CanAct == true);

    public override Visibility MemoryPanelVisibility => memoryRelief is null ? Visibility.Collapsed : Visibility.Visible;
    public override string MemoryUsedText => memoryUsedText;
    public override string MemoryAvailableText => memoryAvailableText;
    public override string MemoryCachedText => memoryCachedText;
    public override string MemoryCompressedText => memoryCompressedText;
    public override string MemoryLoadText => memoryLoadText;
    public override string MemoryResultText => memoryResultText;
    public bool IsMemoryBusy
    {
        get => isMemoryBusy;
        private set
        {
            if (SetProperty(ref isMemoryBusy, value))
                relieveMemoryCommand?.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// The setter only starts the save without waiting for it. The bound value changes once the
    /// settings update raises SettingsChanged.
    /// </summary>
    public override bool IsMemoryAutoReliefEnabled
    {
        get => state.Settings.MemoryAutoReliefEnabled;
        set
        {
            if (value != state.Settings.MemoryAutoReliefEnabled)
                _ = SetMemoryAutoReliefEnabledAsync(value);
        }
    }
    public override int MemoryAutoReliefThresholdPercent
    {
        get => state.Settings.MemoryAutoReliefThresholdPercent;
        set
        {
            if (value != state.Settings.MemoryAutoReliefThresholdPercent)
                _ = SetMemoryAutoReliefThresholdAsync(value);
        }
    }
    /// <summary>
    /// Disabled while a relief run is in progress. The IsMemoryBusy setter re-evaluates this
    /// whenever that flag changes.
    /// </summary>
    public override ICommand RelieveMemoryCommand => relieveMemoryCommand ??= new AsyncRelayCommand(
        _ => RelieveMemoryAsync(),
        _ => memoryRelief is not null && !IsMemoryBusy);

    public override async Task ActivateAsync()
    {
        await base.ActivateAsync();
        // The memory panel is refreshed each time the page is activated, after the base activation
        // finishes.
        await RefreshMemorySnapshotAsync();
    }

    public async Task RelieveMemoryAsync()
    {
        // This guard stops overlapping runs, including calls that do not go through the command.
        if (memoryRelief is null || IsMemoryBusy) return;
        IsMemoryBusy = true;
        SetMemoryResultText(Text("MemoryReliefRunning"));
        try
        {
            var result = await memoryRelief.RelieveAsync(MemoryReliefPresets.Manual, CancellationToken.None);
            ApplyMemorySnapshot(result.After);
            // Skipped and failed processes are shown as one combined count next to the processed
            // count.
            SetMemoryResultText(string.Format(Text("MemoryReliefResultFormat"), FormatBytes(result.ReclaimedBytes), result.ProcessedCount, result.SkippedCount + result.FailedCount));
        }
        catch (Exception)
        {
            SetMemoryResultText(Text("MemoryReliefFailed"));
        }
        finally { IsMemoryBusy = false; }
    }

    public async Task SetMemoryAutoReliefEnabledAsync(bool enabled)
    {
        // Without a settings updater, the toggle has no effect, and the getter keeps reporting the
        // stored value.
        if (settingsUpdate is null) return;
        await settingsUpdate.UpdateAsync(settings => settings with { MemoryAutoReliefEnabled = enabled }, CancellationToken.None);
    }

    public async Task SetMemoryAutoReliefThresholdAsync(int thresholdPercent)
    {
        // Values outside 80–95 are ignored. For example, 85 is saved while 70 or 100 leave the
        // setting unchanged.
        if (settingsUpdate is null || thresholdPercent < 80 || thresholdPercent > 95) return;
        await settingsUpdate.UpdateAsync(settings => settings with { MemoryAutoReliefThresholdPercent = thresholdPercent }, CancellationToken.None);
    }

    private async Task RefreshMemorySnapshotAsync()
    {
        if (memoryRelief is null) return;
        // A failed snapshot leaves the previous numbers in place and only changes the result text.
        try { ApplyMemorySnapshot(await memoryRelief.GetSnapshotAsync(CancellationToken.None)); }
        catch (Exception) { SetMemoryResultText(Text("MemoryReliefUnavailable")); }
    }

    private void ApplyMemorySnapshot(MemorySnapshot snapshot)
    {
        SetProperty(ref memoryUsedText, FormatBytes(snapshot.UsedBytes), nameof(MemoryUsedText));
        SetProperty(ref memoryAvailableText, FormatBytes(snapshot.AvailableBytes), nameof(MemoryAvailableText));
        SetProperty(ref memoryCachedText, FormatBytes(snapshot.CachedBytes), nameof(MemoryCachedText));
        // A compressed size of zero or less is shown as a dash instead of a formatted size.
        SetProperty(ref memoryCompressedText, snapshot.CompressedBytes > 0 ? FormatBytes(snapshot.CompressedBytes) : "—", nameof(MemoryCompressedText));
        // The percent sign comes before the number, so a load of 42 shows as "%42".
        SetProperty(ref memoryLoadText, $"%{snapshot.LoadPercent}", nameof(MemoryLoadText));
    }

    private void SetMemoryResultText(string value)
        => SetProperty(ref memoryResultText, value, nameof(MemoryResultText));

    public async Task SwitchOptimizationModeAsync()
    {
        // The policy is re-checked here because callers can invoke this method directly, not only
        // through the command.
        if (!state.Settings.ShowAdvancedFeatures || !DistributionPolicy.AllowsAdministratorActions) return;
        IsServiceMode = !IsServiceMode;
        // These notifications must be raised after IsServiceMode flips, so bindings read the new
        // mode's values before the reload replaces the items.
        UpdateItemGrouping();
        OnPropertyChanged(nameof(IsServiceMode));
    OnPropertyChanged(nameof(UseOptimizationItemLayout));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(ActionVisibility));
        OnPropertyChanged(nameof(ItemActionVisibility));
        OnPropertyChanged(nameof(UndoVisibility));
    OnPropertyChanged(nameof(ItemUndoVisibility));
        OnPropertyChanged(nameof(TertiaryActionVisibility));
        OnPropertyChanged(nameof(QuaternaryActionVisibility));
        OnPropertyChanged(nameof(UndoLabel));
        OnPropertyChanged(nameof(ExtraItemActionVisibility));
        OnPropertyChanged(nameof(MoreItemActionVisibility));
        OnPropertyChanged(nameof(SecondaryActionLabel));
        OnPropertyChanged(nameof(SearchVisibility));
        OnPropertyChanged(nameof(CategoryFilterVisibility));
        await ReloadAsync();
    }
    /// <summary>
    /// Categories whose changes touch Explorer's loaded state. Applying or undoing an item in one
    /// of them offers an Explorer restart.
    /// </summary>
    private static readonly HashSet<string> ShellCategories = new(StringComparer.Ordinal) { "explorer", "taskbar", "appearance" };
    /// <summary>
    /// Category and search filters are applied in that order. Search matches the localized name or
    /// description, ignoring case. An applied item can only be undone if it has a backup, and any
    /// risk level other than Normal gets a caution badge.
    /// </summary>
    private ModuleItemViewModel[] BuildOptimizationItems()
        => [.. detectedOptimizations
            .Where(item => selectedCategoryFilter is null
                || selectedCategoryFilter.Id == AllCategories
                || item.Category == selectedCategoryFilter.Id)
            .Where(item => string.IsNullOrWhiteSpace(SearchQuery)
                || Text(item.Name).Contains(SearchQuery, StringComparison.CurrentCultureIgnoreCase)
                || Text(item.Description).Contains(SearchQuery, StringComparison.CurrentCultureIgnoreCase))
            .Select(item => new ModuleItemViewModel(
                item.Id,
                Text(item.Name),
                Text(item.Description),
                Text(item.IsApplied ? "StatusApplied" : "StatusAvailable"),
                !item.IsApplied,
                item.IsApplied && item.HasBackup,
                Category: Text(CategoryResourceKey(item.Category)),
                IsOn: item.IsApplied,
                Badge: item.Risk == RiskLevel.Normal
                    ? null
                    : Text("RiskCaution")))];

    protected override void OnSearchQueryChanged()
    {
        // Skipped in service mode, during a load, and before the first detection, when there is
        // nothing cached to filter.
        if (!IsServiceMode && !IsBusy && detectedOptimizations.Count > 0)
            ShowItems(BuildOptimizationItems());
    }

    protected override async Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(CancellationToken cancellationToken)
    {
        if (!IsServiceMode)
        {
            var optimizations = await service.DetectAsync(cancellationToken);
            // The dictionary is cleared before refilling, so ids that are no longer detected
            // cannot be acted on.
            optimizationDefinitions.Clear();
            foreach (var item in optimizations)
                optimizationDefinitions[item.Id] = item;
            detectedOptimizations = optimizations;
            // Filters are rebuilt before items are built, so a selection that no longer exists
            // falls back to "all" before filtering.
            UpdateCategoryFilters();
            // Backup state can change with each detection, so undo-all visibility is re-evaluated
            // here.
            OnPropertyChanged(nameof(TertiaryActionVisibility));
            return BuildOptimizationItems();
        }
        var services = await windowsServices.GetServicesAsync(cancellationToken);
        serviceRunningStates.Clear();
        serviceStartModes.Clear();
        foreach (var item in services)
        {
            // A service counts as running only when its state text equals "Running", ignoring
            // case. Any other state is treated as stopped.
            serviceRunningStates[item.Name] = item.State.Equals("Running", StringComparison.OrdinalIgnoreCase);
            // Unparsed start modes are left out, which disables cycling for that service but
            // nothing else.
            if (TryParseServiceStartMode(item.StartMode, out var startMode))
                serviceStartModes[item.Name] = startMode;
        }
        // Surface high-confidence "safe to stop" candidates first so the most
        // useful entries lead the list; the rest keep their order.
        return [.. services
            .Select(item => (Info: item, Advice: item.CanManage ? ServiceAdvicePolicy.Get(item.Name) : (ServiceAdvice.Unknown, (string?)null)))
            .OrderBy(entry => entry.Advice.Item1 switch
            {
                ServiceAdvice.SafeToStop => 0,
                ServiceAdvice.MayStopIfUnused => 1,
                _ => 2,
            })
            .Select(entry =>
            {
                // Services that cannot be managed get Unknown advice with no key, so they sort
                // last and their detail has no advice prefix.
                var (item, (adviceLevel, adviceKey)) = entry;
                // The summary uses the description, or the service name if the description is
                // blank. For example, a blank description gives "Name · Manual".
                var summary = string.IsNullOrWhiteSpace(item.Description)
                    ? item.Name + " · " + item.StartMode
                    : item.Description + " · " + item.StartMode;
                var detail = adviceKey is null ? summary : Text(adviceKey) + " · " + summary;
                return new ModuleItemViewModel(
                    Id: item.Name,
                    Title: item.DisplayName,
                    Detail: detail,
                    Status: Text(item.IsProtected
                        ? "StatusProtected"
                        : item.State.Equals("Running", StringComparison.OrdinalIgnoreCase)
                            ? "StatusRunning"
                            : "StatusStopped"),
                    CanAct: item.CanManage,
                    CanUndo: item.HasStartModeBackup,
                    Category: Text(adviceLevel switch
                    {
                        ServiceAdvice.SafeToStop => "ServiceGroupSafe",
                        ServiceAdvice.MayStopIfUnused => "ServiceGroupConditional",
                        _ => "ServiceGroupOther",
                    }),
                    IsOn: false);
            })];
    }

    protected override Task<ServiceActionResult> PerformActionAsync(ModuleItemViewModel item, bool undo, CancellationToken cancellationToken)
    {
        if (IsServiceMode)
        {
            // Undo in service mode restores the start mode and asks for no confirmation.
            if (undo) return windowsServices.RestoreStartModeAsync(item.Id, cancellationToken);

            // A service missing from the running map, or a declined prompt, ends in the
            // "cancelled" result below without calling the service layer.
            if (serviceRunningStates.TryGetValue(item.Id, out var running))
            {
                var action = running ? Text("ActionStop") : Text("ActionStart");
                if (confirmation.Confirm(Text("ConfirmTitle"), string.Format(Text("ServiceToggleConfirm"), item.Title, action)))
                    return windowsServices.SetRunningAsync(item.Id, !running, cancellationToken);
            }

            return Task.FromResult(new ServiceActionResult(false, "cancelled"));
        }
        optimizationDefinitions.TryGetValue(item.Id, out var optimization);
        // Undo never prompts. When no definition is found, optimization?.Risk is null, which is
        // not Normal, so the apply still asks for confirmation.
        if (!undo && optimization?.Risk != RiskLevel.Normal && !confirmation.Confirm(Text("ConfirmTitle"), string.Format(Text("OptimizationConfirm"), item.Title)))
            return Task.FromResult(new ServiceActionResult(false, "cancelled"));

        // Shell, taskbar and visual-related changes affect what Explorer has
        // already loaded in memory, so remember to offer an Explorer restart
        // once this operation completes.
        if (optimization is not null && ShellCategories.Contains(optimization.Category))
        {
            needsExplorerRestart = true;
            OnPropertyChanged(nameof(QuaternaryActionVisibility));
        }

        // The progress reporter has no handler attached here, so progress reports are not shown on
        // this page.
        var progress = new Progress<OperationProgress>();
        return undo
            ? service.UndoAsync([item.Id], progress, cancellationToken)
            : service.ApplyAsync([item.Id], progress, cancellationToken);
    }

    public Task ShowTweakAsync(string title)
    {
        if (IsServiceMode)
        {
            // Returns to optimization mode the same way the settings handler does, but leaves the
            // reload to the end of this method.
            IsServiceMode = false;
            UpdateItemGrouping();
            OnPropertyChanged(nameof(UseOptimizationItemLayout));
            OnPropertyChanged(string.Empty);
        }
        // Setting the field skips the SelectedCategoryFilter setter, so no filtered rebuild runs
        // before the search text is set. The first entry is "all" whenever filters exist.
        selectedCategoryFilter = categoryFilters.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedCategoryFilter));
        SearchQuery = title;
        return ReloadAsync();
    }

    private async Task UndoAllOptimizationsAsync()
    {
        if (!confirmation.Confirm(Text("ConfirmTitle"), Text("OptimizationUndoAllConfirm")))
            return;

        // Undo-all can touch any category, so the Explorer restart is offered in every case, not
        // only for shell categories.
        await service.UndoAllBackedUpAsync(new Progress<OperationProgress>(), CancellationToken.None);
        needsExplorerRestart = true;
        OnPropertyChanged(nameof(QuaternaryActionVisibility));
        await ReloadAsync();
    }

    private async Task RestartExplorerAsync()
    {
        // The restart runs on a thread-pool thread so the UI thread is not blocked while it runs.
        await Task.Run(() => Zenrevio.Infrastructure.Windows.Services.ExplorerRestarter.Restart());
        // The offer is cleared only after the restart call returns. An exception from Restart
        // leaves it visible.
        needsExplorerRestart = false;
        OnPropertyChanged(nameof(QuaternaryActionVisibility));
    }

    public Task RestartServiceAsync(ModuleItemViewModel? item)
    {
        if (!IsServiceMode || item is null || !item.CanAct) return Task.CompletedTask;
        return confirmation.Confirm(Text("ConfirmTitle"), string.Format(Text("ServiceRestartConfirm"), item.Title))
            ? ExecuteServiceActionAndReloadAsync(() => windowsServices.RestartAsync(item.Id, CancellationToken.None))
            : Task.CompletedTask;
    }

    public Task CycleServiceStartModeAsync(ModuleItemViewModel? item)
    {
        if (!IsServiceMode || item is null || !item.CanAct
            || !serviceStartModes.TryGetValue(item.Id, out var current)) return Task.CompletedTask;

        // The cycle is Automatic → Manual → Disabled → Automatic. Any other parsed mode moves to
        // Automatic, so ServiceStartModeKey always receives one of its three known values.
        var next = current switch
        {
            WindowsServiceStartMode.Automatic => WindowsServiceStartMode.Manual,
            WindowsServiceStartMode.Manual => WindowsServiceStartMode.Disabled,
            _ => WindowsServiceStartMode.Automatic,
        };
        return confirmation.Confirm(Text("ConfirmTitle"),
                string.Format(Text("ServiceStartModeConfirm"), item.Title, Text(ServiceStartModeKey(next))))
            ? ExecuteServiceActionAndReloadAsync(() => windowsServices.SetStartModeAsync(item.Id, next, CancellationToken.None))
            : Task.CompletedTask;
    }

    private async Task ExecuteServiceActionAndReloadAsync(Func<Task<ServiceActionResult>> action)
    {
        // The list is reloaded only when the service layer accepts the action. A rejected result
        // leaves the current rows as they are.
        var result = await action();
        if (result.Accepted) await ReloadAsync();
    }

    private static bool TryParseServiceStartMode(string value, out WindowsServiceStartMode mode)
    {
        // The input is matched case-insensitively after upper-casing, so "auto" and "Automatic"
        // both map to Automatic. Unrecognized text maps to -1, and the method returns whether the
        // result is a defined member.
        mode = value.ToUpperInvariant() switch
        {
            "AUTO" or "AUTOMATIC" => WindowsServiceStartMode.Automatic,
            "MANUAL" => WindowsServiceStartMode.Manual,
            "DISABLED" => WindowsServiceStartMode.Disabled,
            _ => (WindowsServiceStartMode)(-1),
        };
        return Enum.IsDefined(mode);
    }

    private static string ServiceStartModeKey(WindowsServiceStartMode mode) => mode switch
    {
        WindowsServiceStartMode.Automatic => "ServiceStartModeAutomatic",
        WindowsServiceStartMode.Manual => "ServiceStartModeManual",
        WindowsServiceStartMode.Disabled => "ServiceStartModeDisabled",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    private void UpdateItemGrouping()
    {
        // Clearing first keeps repeated mode switches from adding more than one grouping level.
        ItemsView.GroupDescriptions.Clear();
        ItemsView.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
    }

    private void UpdateCategoryFilters()
    {
        var categories = detectedOptimizations
            .Select(item => item.Category)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Skip(1) drops the leading "all" entry, so only detected category ids are compared, in
        // order.
        var configured = categoryFilters.Skip(1).Select(item => item.Id);
        // If the categories and their order are unchanged, the existing options and selection are
        // kept, and no list-change notifications are raised.
        if (configured.SequenceEqual(categories)) return;

        categoryFilters =
        [
            new CategoryFilterOption(AllCategories, Text("OptimizationCategoryAll")),
            .. categories.Select(id => new CategoryFilterOption(id, Text(CategoryResourceKey(id)))),
        ];
        // The previous selection is kept by id if it still exists. Otherwise the selection falls
        // back to "all". For example, a "gaming" selection resets to "all" once no gaming item is
        // detected.
        selectedCategoryFilter = categoryFilters.FirstOrDefault(item => item.Id == selectedCategoryFilter?.Id)
            ?? categoryFilters[0];
        OnPropertyChanged(nameof(CategoryFilters));
        OnPropertyChanged(nameof(SelectedCategoryFilter));
        OnPropertyChanged(nameof(CategoryFilterVisibility));
    }

    /// <summary>
    /// Any category not listed here is shown under the general label, both in the filter and on
    /// item rows.
    /// </summary>
    private static string CategoryResourceKey(string category) => category switch
    {
        "explorer" => "OptimizationCategoryExplorer",
        "appearance" => "OptimizationCategoryAppearance",
        "taskbar" => "OptimizationCategoryTaskbar",
        "gaming" => "OptimizationCategoryGaming",
        "privacy" => "OptimizationCategoryPrivacy",
        "performance" => "OptimizationCategoryPerformance",
        "updates" => "OptimizationCategoryUpdates",
        _ => "OptimizationCategoryGeneral",
    };
}
