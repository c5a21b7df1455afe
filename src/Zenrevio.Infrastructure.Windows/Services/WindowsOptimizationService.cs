/*
 * Keeps a fixed catalog of Windows tweaks, each a set of DWORD values written through an
 * IUserDwordStore under logical key names, and detects, applies and reverts them. DetectAsync
 * filters the catalog by Windows build and by whether machine-wide changes are allowed, then reads
 * every target to report whether it is applied and whether undo data exists. ApplyAsync saves each
 * target's prior value under the "backup" key before writing the new value. UndoAsync writes those
 * saved values back, sets a per-item restore-completed marker, then deletes the backups. The
 * backup entries and markers are the state all four public operations share, so an item must be
 * applied before it can be undone. UndoAllBackedUpAsync runs UndoAsync once for each item that
 * still has any backup entry.
 */
using System.Runtime.Versioning;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Marked Windows-only for the platform analyzer, because the default constructor reads the OS
/// build and checks for administrator rights.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsOptimizationService : IOptimizationService
{
    /// <summary>
    /// Store keys treated as machine-wide. IsSupported hides any catalog item with a target under
    /// one of these unless canChangeMachine is set. Matching is ordinal, so a key must match the
    /// catalog spelling exactly, including case.
    /// </summary>
    public static IReadOnlySet<string> MachineKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "graphics-drivers", "power-throttling", "delivery-optimization-policy", "data-collection-policy", "system-policy",
        "sqm-policy", "error-reporting", "task",
        "wu-policy", "wu-au-policy", "copilot-machine-policy", "cloud-content-policy",
        "windows-search-policy", "multimedia-profile", "edge-policy", "onedrive-policy",
        "location-policy", "remote-assistance", "personalization-policy", "system-policies"
    };
    /// <summary>
    /// User-scope keys that need the same permission as machine keys. IsSupported handles them the
    /// same way, so disable-recall-snapshots, which writes under windows-ai-policy, disappears when
    /// canChangeMachine is false.
    /// </summary>
    public static IReadOnlySet<string> AdminOnlyUserKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "explorer-policy", "windows-ai-policy"
    };
    /// <summary>
    /// If any requested item is listed here, apply and undo report RequiresRestart. For example,
    /// applying dark-mode together with enable-gpu-scheduling returns true.
    /// </summary>
    private static readonly HashSet<string> RestartRequiredIds = new(StringComparer.Ordinal)
    {
        "enable-gpu-scheduling", "disable-power-throttling"
    };
    /// <summary>
    /// Each item has an id, resource keys for its name and description, a category, a risk level,
    /// and one or more targets naming a store key, a value name and the DWORD to write. DetectAsync
    /// returns items in this order. A target's position within its item fixes its backup name, so
    /// inserting or reordering targets in an existing item makes saved backups restore to the wrong
    /// values. Ids must be unique, because ResolveItems takes the first match. In
    /// gaming-network-priority, unchecked((int)0xFFFFFFFF) is -1, the int form of an all-ones
    /// DWORD. The "task" key is in MachineKeys, so disable-telemetry-tasks needs canChangeMachine.
    /// </summary>
    private static readonly IReadOnlyList<CatalogItem> Catalog =
    [
        new("show-file-extensions", "OptimizationShowExtensions", "OptimizationShowExtensionsDescription", "explorer", RiskLevel.Low,
            new RegistryTarget("explorer", "HideFileExt", 0)),
        new("show-hidden-files", "OptimizationShowHiddenFiles", "OptimizationShowHiddenFilesDescription", "explorer", RiskLevel.Moderate,
            new RegistryTarget("explorer", "Hidden", 1)),
        new("show-full-path", "OptimizationShowFullPath", "OptimizationShowFullPathDescription", "explorer", RiskLevel.Low,
            new RegistryTarget("cabinet-state", "FullPath", 1)),
        new("open-this-pc", "OptimizationOpenThisPc", "OptimizationOpenThisPcDescription", "explorer", RiskLevel.Low,
            new RegistryTarget("explorer", "LaunchTo", 1)),
        new("disable-transparency", "OptimizationDisableTransparency", "OptimizationDisableTransparencyDescription", "appearance", RiskLevel.Low,
            new RegistryTarget("personalize", "EnableTransparency", 0)),
        new("disable-taskbar-animations", "OptimizationDisableTaskbarAnimations", "OptimizationDisableTaskbarAnimationsDescription", "appearance", RiskLevel.Low,
            new RegistryTarget("explorer", "TaskbarAnimations", 0)),
        new("left-align-taskbar", "OptimizationLeftAlignTaskbar", "OptimizationLeftAlignTaskbarDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("explorer", "TaskbarAl", 0)),
        new("hide-widgets", "OptimizationHideWidgets", "OptimizationHideWidgetsDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("explorer", "TaskbarDa", 0)),
        new("hide-chat", "OptimizationHideChat", "OptimizationHideChatDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("explorer", "TaskbarMn", 0)),
        new("compact-search", "OptimizationCompactSearch", "OptimizationCompactSearchDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("search", "SearchboxTaskbarMode", 1)),
        new("disable-start-recommendations", "OptimizationDisableStartRecommendations", "OptimizationDisableStartRecommendationsDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("explorer", "Start_IrisRecommendations", 0)),
        new("enable-game-mode", "OptimizationEnableGameMode", "OptimizationEnableGameModeDescription", "gaming", RiskLevel.Low,
            new RegistryTarget("game-bar", "AutoGameModeEnabled", 1)),
        new("disable-gamebar-controller-launch", "OptimizationDisableGameBarControllerLaunch", "OptimizationDisableGameBarControllerLaunchDescription", "gaming", RiskLevel.Low,
            new RegistryTarget("game-bar", "UseNexusForGameBarEnabled", 0)),
        new("disable-game-captures", "OptimizationDisableGameCaptures", "OptimizationDisableGameCapturesDescription", "gaming", RiskLevel.Moderate,
            new RegistryTarget("game-dvr", "AppCaptureEnabled", 0),
            new RegistryTarget("game-config", "GameDVR_Enabled", 0)),
        new("disable-advertising-id", "OptimizationDisableAdvertisingId", "OptimizationDisableAdvertisingIdDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("advertising", "Enabled", 0)),
        new("disable-tailored-experiences", "OptimizationDisableTailoredExperiences", "OptimizationDisableTailoredExperiencesDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0)),
        new("disable-windows-tips", "OptimizationDisableWindowsTips", "OptimizationDisableWindowsTipsDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("content-delivery", "SoftLandingEnabled", 0),
            new RegistryTarget("content-delivery", "SubscribedContent-338388Enabled", 0),
            new RegistryTarget("content-delivery", "SubscribedContent-338389Enabled", 0)),
        new("disable-lock-screen-suggestions", "OptimizationDisableLockScreenSuggestions", "OptimizationDisableLockScreenSuggestionsDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("content-delivery", "RotatingLockScreenOverlayEnabled", 0)),
        new("disable-search-highlights", "OptimizationDisableSearchHighlights", "OptimizationDisableSearchHighlightsDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("search", "IsDynamicSearchBoxEnabled", 0)),
        new("hide-task-view", "OptimizationHideTaskView", "OptimizationHideTaskViewDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("explorer", "ShowTaskViewButton", 0)),
        new("hide-taskbar-badges", "OptimizationHideTaskbarBadges", "OptimizationHideTaskbarBadgesDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("explorer", "TaskbarBadges", 0)),
        new("show-taskbar-seconds", "OptimizationShowTaskbarSeconds", "OptimizationShowTaskbarSecondsDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("explorer", "ShowSecondsInSystemClock", 1)),
        new("never-combine-taskbar", "OptimizationNeverCombineTaskbar", "OptimizationNeverCombineTaskbarDescription", "taskbar", RiskLevel.Moderate,
            new RegistryTarget("explorer", "TaskbarGlomLevel", 2)),
        new("separate-explorer-process", "OptimizationSeparateExplorerProcess", "OptimizationSeparateExplorerProcessDescription", "explorer", RiskLevel.Low,
            new RegistryTarget("explorer", "SeparateProcess", 1)),
        new("show-explorer-status-bar", "OptimizationShowExplorerStatusBar", "OptimizationShowExplorerStatusBarDescription", "explorer", RiskLevel.Low,
            new RegistryTarget("explorer", "ShowStatusBar", 1)),
        new("disable-sync-provider-notifications", "OptimizationDisableSyncProviderNotifications", "OptimizationDisableSyncProviderNotificationsDescription", "explorer", RiskLevel.Low,
            new RegistryTarget("explorer", "ShowSyncProviderNotifications", 0)),
        new("disable-start-tracking", "OptimizationDisableStartTracking", "OptimizationDisableStartTrackingDescription", "privacy", RiskLevel.Moderate,
            new RegistryTarget("explorer", "Start_TrackDocs", 0),
            new RegistryTarget("explorer", "Start_TrackProgs", 0)),
        new("disable-settings-suggestions", "OptimizationDisableSettingsSuggestions", "OptimizationDisableSettingsSuggestionsDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("content-delivery", "SubscribedContent-338393Enabled", 0),
            new RegistryTarget("content-delivery", "SubscribedContent-353694Enabled", 0),
            new RegistryTarget("content-delivery", "SubscribedContent-353696Enabled", 0)),
        new("disable-app-suggestions", "OptimizationDisableAppSuggestions", "OptimizationDisableAppSuggestionsDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("content-delivery", "SilentInstalledAppsEnabled", 0)),
        new("disable-welcome-experience", "OptimizationDisableWelcomeExperience", "OptimizationDisableWelcomeExperienceDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("content-delivery", "SubscribedContent-310093Enabled", 0)),
        new("hide-desktop-icons", "OptimizationHideDesktopIcons", "OptimizationHideDesktopIconsDescription", "appearance", RiskLevel.Moderate,
            new RegistryTarget("explorer", "HideIcons", 1)),
        new("disable-item-checkboxes", "OptimizationDisableItemCheckboxes", "OptimizationDisableItemCheckboxesDescription", "explorer", RiskLevel.Low,
            new RegistryTarget("explorer", "AutoCheckSelect", 0)),
        new("disable-aero-peek", "OptimizationDisableAeroPeek", "OptimizationDisableAeroPeekDescription", "appearance", RiskLevel.Low,
            new RegistryTarget("explorer", "DisablePreviewDesktop", 1)),
        new("disable-icon-thumbnails", "OptimizationDisableIconThumbnails", "OptimizationDisableIconThumbnailsDescription", "explorer", RiskLevel.Moderate,
            new RegistryTarget("explorer", "IconsOnly", 1)),
        new("enable-end-task", "OptimizationEnableEndTask", "OptimizationEnableEndTaskDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("taskbar-developer", "TaskbarEndTask", 1)),
        new("disable-bing-search", "OptimizationDisableBingSearch", "OptimizationDisableBingSearchDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("explorer-policy", "DisableSearchBoxSuggestions", 1)),
        new("hide-start-recommended-section", "OptimizationHideStartRecommendedSection", "OptimizationHideStartRecommendedSectionDescription", "taskbar", RiskLevel.Moderate,
            new RegistryTarget("explorer-policy", "HideRecommendedSection", 1)),
        new("show-this-pc-desktop", "OptimizationShowThisPcDesktop", "OptimizationShowThisPcDesktopDescription", "appearance", RiskLevel.Low,
            new RegistryTarget("desktop-icons", "{20D04FE0-3AEA-1069-A2D8-08002B30309D}", 0)),
        new("show-recycle-bin-desktop", "OptimizationShowRecycleBinDesktop", "OptimizationShowRecycleBinDesktopDescription", "appearance", RiskLevel.Low,
            new RegistryTarget("desktop-icons", "{645FF040-5081-101B-9F08-00AA002F954E}", 0)),
        new("classic-context-menu", "OptimizationClassicContextMenu", "OptimizationClassicContextMenuDescription", "explorer", RiskLevel.Low,
            new RegistryTarget("classic-menu", "(empty-default)", 1)),
        new("dark-mode", "OptimizationDarkMode", "OptimizationDarkModeDescription", "appearance", RiskLevel.Low,
            new RegistryTarget("personalize", "AppsUseLightTheme", 0),
            new RegistryTarget("personalize", "SystemUsesLightTheme", 0)),
        new("hide-copilot-button", "OptimizationHideCopilotButton", "OptimizationHideCopilotButtonDescription", "taskbar", RiskLevel.Low,
            new RegistryTarget("explorer", "ShowCopilotButton", 0)),
        new("disable-background-apps", "OptimizationDisableBackgroundApps", "OptimizationDisableBackgroundAppsDescription", "performance", RiskLevel.Moderate,
            new RegistryTarget("background-apps", "GlobalUserDisabled", 1)),
        new("disable-feedback-requests", "OptimizationDisableFeedbackRequests", "OptimizationDisableFeedbackRequestsDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("siuf", "NumberOfSIUFInPeriod", 0)),
        new("disable-typing-insights", "OptimizationDisableTypingInsights", "OptimizationDisableTypingInsightsDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("input-settings", "InsightsEnabled", 0)),
        new("disable-recall-snapshots", "OptimizationDisableRecallSnapshots", "OptimizationDisableRecallSnapshotsDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("windows-ai-policy", "DisableAIDataAnalysis", 1)),

        new("enable-gpu-scheduling", "OptimizationEnableGpuScheduling", "OptimizationEnableGpuSchedulingDescription", "performance", RiskLevel.Moderate,
            new RegistryTarget("graphics-drivers", "HwSchMode", 2)),
        new("disable-power-throttling", "OptimizationDisablePowerThrottling", "OptimizationDisablePowerThrottlingDescription", "performance", RiskLevel.Moderate,
            new RegistryTarget("power-throttling", "PowerThrottlingOff", 1)),
        new("limit-delivery-optimization", "OptimizationLimitDeliveryOptimization", "OptimizationLimitDeliveryOptimizationDescription", "performance", RiskLevel.Moderate,
            new RegistryTarget("delivery-optimization-policy", "DODownloadMode", 0)),
        new("minimal-telemetry", "OptimizationMinimalTelemetry", "OptimizationMinimalTelemetryDescription", "privacy", RiskLevel.Moderate,
            new RegistryTarget("data-collection-policy", "AllowTelemetry", 1)),
        new("disable-activity-history", "OptimizationDisableActivityHistory", "OptimizationDisableActivityHistoryDescription", "privacy", RiskLevel.Moderate,
            new RegistryTarget("system-policy", "EnableActivityFeed", 0),
            new RegistryTarget("system-policy", "PublishUserActivities", 0),
            new RegistryTarget("system-policy", "UploadUserActivities", 0)),
        new("disable-ceip", "OptimizationDisableCeip", "OptimizationDisableCeipDescription", "privacy", RiskLevel.Moderate,
            new RegistryTarget("sqm-policy", "CEIPEnable", 0)),
        new("disable-error-reporting", "OptimizationDisableErrorReporting", "OptimizationDisableErrorReportingDescription", "privacy", RiskLevel.Moderate,
            new RegistryTarget("error-reporting", "Disabled", 1)),
        new("wu-no-auto-restart", "OptimizationWuNoAutoRestart", "OptimizationWuNoAutoRestartDescription", "updates", RiskLevel.Low,
            new RegistryTarget("wu-au-policy", "NoAutoRebootWithLoggedOnUsers", 1)),
        new("wu-notify-before-download", "OptimizationWuNotifyBeforeDownload", "OptimizationWuNotifyBeforeDownloadDescription", "updates", RiskLevel.Moderate,
            new RegistryTarget("wu-au-policy", "AUOptions", 2)),
        new("wu-exclude-drivers", "OptimizationWuExcludeDrivers", "OptimizationWuExcludeDriversDescription", "updates", RiskLevel.Moderate,
            new RegistryTarget("wu-policy", "ExcludeWUDriversInQualityUpdate", 1)),
        new("wu-defer-feature-updates", "OptimizationWuDeferFeatureUpdates", "OptimizationWuDeferFeatureUpdatesDescription", "updates", RiskLevel.Moderate,
            new RegistryTarget("wu-policy", "DeferFeatureUpdates", 1),
            new RegistryTarget("wu-policy", "DeferFeatureUpdatesPeriodInDays", 365)),
        new("wu-defer-quality-updates", "OptimizationWuDeferQualityUpdates", "OptimizationWuDeferQualityUpdatesDescription", "updates", RiskLevel.Moderate,
            new RegistryTarget("wu-policy", "DeferQualityUpdates", 1),
            new RegistryTarget("wu-policy", "DeferQualityUpdatesPeriodInDays", 7)),

        new("disable-copilot", "OptimizationDisableCopilot", "OptimizationDisableCopilotDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("copilot-machine-policy", "TurnOffWindowsCopilot", 1)),
        new("disable-consumer-features", "OptimizationDisableConsumerFeatures", "OptimizationDisableConsumerFeaturesDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("cloud-content-policy", "DisableWindowsConsumerFeatures", 1)),
        new("disable-web-search", "OptimizationDisableWebSearch", "OptimizationDisableWebSearchDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("windows-search-policy", "DisableWebSearch", 1),
            new RegistryTarget("windows-search-policy", "ConnectedSearchUseWeb", 0),
            new RegistryTarget("windows-search-policy", "AllowCortana", 0)),
        new("disable-location", "OptimizationDisableLocation", "OptimizationDisableLocationDescription", "privacy", RiskLevel.Moderate,
            new RegistryTarget("location-policy", "DisableLocation", 1)),
        new("gaming-network-priority", "OptimizationGamingNetworkPriority", "OptimizationGamingNetworkPriorityDescription", "gaming", RiskLevel.Moderate,
            new RegistryTarget("multimedia-profile", "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF)),
            new RegistryTarget("multimedia-profile", "SystemResponsiveness", 10)),
        new("disable-edge-background", "OptimizationDisableEdgeBackground", "OptimizationDisableEdgeBackgroundDescription", "performance", RiskLevel.Low,
            new RegistryTarget("edge-policy", "StartupBoostEnabled", 0),
            new RegistryTarget("edge-policy", "BackgroundModeEnabled", 0)),
        new("disable-edge-extras", "OptimizationDisableEdgeExtras", "OptimizationDisableEdgeExtrasDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("edge-policy", "HubsSidebarEnabled", 0),
            new RegistryTarget("edge-policy", "ShowRecommendationsEnabled", 0),
            new RegistryTarget("edge-policy", "EdgeShoppingAssistantEnabled", 0),
            new RegistryTarget("edge-policy", "PersonalizationReportingEnabled", 0)),
        new("disable-onedrive", "OptimizationDisableOnedrive", "OptimizationDisableOnedriveDescription", "performance", RiskLevel.Moderate,
            new RegistryTarget("onedrive-policy", "DisableFileSyncNGSC", 1)),
        new("disable-remote-assistance", "OptimizationDisableRemoteAssistance", "OptimizationDisableRemoteAssistanceDescription", "privacy", RiskLevel.Low,
            new RegistryTarget("remote-assistance", "fAllowToGetHelp", 0)),
        new("disable-lock-screen", "OptimizationDisableLockScreen", "OptimizationDisableLockScreenDescription", "appearance", RiskLevel.Low,
            new RegistryTarget("personalization-policy", "NoLockScreen", 1)),
        new("verbose-status", "OptimizationVerboseStatus", "OptimizationVerboseStatusDescription", "appearance", RiskLevel.Low,
            new RegistryTarget("system-policies", "VerboseStatus", 1)),

        new("disable-autoplay", "OptimizationDisableAutoplay", "OptimizationDisableAutoplayDescription", "explorer", RiskLevel.Low,
            new RegistryTarget("autoplay", "DisableAutoplay", 1)),
        new("disable-telemetry-tasks", "OptimizationDisableTelemetryTasks", "OptimizationDisableTelemetryTasksDescription", "privacy", RiskLevel.Moderate,
            new RegistryTarget("task", @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser", 0),
            new RegistryTarget("task", @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator", 0),
            new RegistryTarget("task", @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip", 0),
            new RegistryTarget("task", @"\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector", 0),
            new RegistryTarget("task", @"\Microsoft\Windows\Feedback\Siuf\DmClient", 0),
            new RegistryTarget("task", @"\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload", 0))
    ];
    /// <summary>
    /// Lists the id, name key and description key of every catalog item, in catalog order, with no
    /// build or permission filter. It must stay below Catalog, because static initializers run in
    /// text order and Select would otherwise get a null source.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name, string Description)> CatalogKeys { get; } = Catalog
        .Select(item => (item.Id, item.Name, item.Description)).ToArray();
    /// <summary>
    /// Ids that IsSupported hides when the build is below
    /// WindowsSupportPolicy.Windows11MinimumBuild. UndoAsync does not consult this set.
    /// </summary>
    private static readonly HashSet<string> Windows11OnlyIds = new(StringComparer.Ordinal)
    {
        "left-align-taskbar", "hide-widgets", "hide-chat", "disable-start-recommendations",
        "enable-end-task", "hide-start-recommended-section", "classic-context-menu",
        "hide-copilot-button", "disable-recall-snapshots", "disable-copilot"
    };
    /// <summary>
    /// Reads, writes and deletes DWORDs by logical key and value name. The "backup" key holds the
    /// saved originals and the restore-completed markers.
    /// </summary>
    private readonly IUserDwordStore store;
    /// <summary>
    /// Compared with the Windows 11 minimum build in IsSupported.
    /// </summary>
    private readonly int windowsBuild;
    /// <summary>
    /// When false, items touching MachineKeys or AdminOnlyUserKeys are left out of DetectAsync and
    /// rejected by ApplyAsync, but UndoAsync still accepts them.
    /// </summary>
    private readonly bool canChangeMachine;
    /// <summary>
    /// Uses the real store and the running OS build. Machine changes are allowed only when the
    /// distribution policy permits administrator actions and the process is elevated.
    /// </summary>
    public WindowsOptimizationService()
        : this(new WindowsUserDwordStore(), Environment.OSVersion.Version.Build,
               DistributionPolicy.AllowsAdministratorActions && WindowsServiceManagementService.IsAdministrator())
    {
    }
    /// <summary>
    /// Leaves canChangeMachine at its default of true, so every item supported by the build is
    /// offered regardless of the process's rights.
    /// </summary>
    public WindowsOptimizationService(IUserDwordStore store)
        : this(store, Environment.OSVersion.Version.Build)
    {
    }
    public WindowsOptimizationService(IUserDwordStore store, int windowsBuild, bool canChangeMachine = true)
    {
        this.store = store;
        this.windowsBuild = windowsBuild;
        this.canChangeMachine = canChangeMachine;
    }
    /// <summary>
    /// The scan is synchronous and wrapped in a completed task, and cancellation is checked once
    /// before it starts.
    /// </summary>
    public Task<IReadOnlyList<OptimizationDefinition>> DetectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The applied flag is true only when every target currently reads its AppliedValue, so a
        // missing value or any other number makes it false. The last flag depends on the restore
        // marker: with the marker set, one leftover backup entry is enough; without it, every
        // target needs a backup. For example, dark-mode with only dark-mode.previous saved and no
        // marker reports false.
        return Task.FromResult<IReadOnlyList<OptimizationDefinition>>(
            Catalog.Where(item => IsSupported(item)).Select(item => new OptimizationDefinition(
                item.Id, item.Name, item.Description, item.Risk, true, item.Category,
                item.Targets.All(target => store.Read(target.Key, target.Name) == target.AppliedValue),
                store.Read("backup", CompletionName(item.Id)) == 1
                    ? item.Targets.Select((_, index) => BackupName(item.Id, index)).Any(name => store.Read("backup", name).HasValue)
                    : item.Targets.Select((_, index) => BackupName(item.Id, index)).All(name => store.Read("backup", name).HasValue)))
            .ToArray());
    }
    /// <summary>
    /// The whole request is validated first, so one unknown or unsupported id rejects everything
    /// before any write. Cancellation is checked only on entry, and items are then processed in
    /// request order.
    /// </summary>
    public Task<ServiceActionResult> ApplyAsync(
        IReadOnlyList<string> optimizationIds,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var items = ResolveItems(optimizationIds, requireSupported: true);
        if (items is null)
        {
            return Task.FromResult(new ServiceActionResult(false, "invalid-optimization", false, 0, 0));
        }
        // Counts target writes, not items, so applying dark-mode alone reports 2.
        var changed = 0;
        foreach (var item in items)
        {
            // A marker of 1 means the item was undone earlier. Any leftover backups and the marker
            // are cleared so that the backups taken below capture the current values.
            if (store.Read("backup", CompletionName(item.Id)) == 1)
            {
                for (var index = 0; index < item.Targets.Length; index++)
                {
                    store.Delete("backup", BackupName(item.Id, index));
                }
                store.Delete("backup", CompletionName(item.Id));
            }

            // A backup is created only if missing; an existing backup is never overwritten, so the original survives repeated applies.
            for (var index = 0; index < item.Targets.Length; index++)
            {
                var target = item.Targets[index];
                var backupName = BackupName(item.Id, index);
                if (store.Read("backup", backupName) is null)
                {
                    // All of an item's backups are written before any of its applied values, so a
                    // failure while taking backups leaves that item's settings unchanged.
                    store.Write("backup", backupName, store.Read(target.Key, target.Name) ?? int.MinValue);
                }
            }

            foreach (var target in item.Targets)
            {
                // Written and counted even when the value already equals AppliedValue.
                store.Write(target.Key, target.Name, target.AppliedValue);
                changed++;
            }
        }
        // Progress is reported only once, at 100, after all writes are done.
        progress.Report(new OperationProgress(100, "optimization.applied"));
        return Task.FromResult(new ServiceActionResult(true, "optimization-applied", NeedsRestart(items), changed, 0));
    }
    /// <summary>
    /// Unsupported items are accepted here, so changes made on a newer build or with administrator
    /// rights can still be reverted after those conditions no longer hold.
    /// </summary>
    public Task<ServiceActionResult> UndoAsync(
        IReadOnlyList<string> optimizationIds,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var items = ResolveItems(optimizationIds, requireSupported: false);
        if (items is null)
        {
            return Task.FromResult(new ServiceActionResult(false, "invalid-optimization", false, 0, 0));
        }
        // The request is checked as a whole before any write. An item without the marker needs a
        // backup for every target, or the request returns no-backup with nothing changed. An item
        // with the marker passes even with no backups and restores nothing.
        if (items.Any(item => store.Read("backup", CompletionName(item.Id)) != 1
            && item.Targets.Select((_, i) => BackupName(item.Id, i)).Any(name => store.Read("backup", name) is null)))
        {
            return Task.FromResult(new ServiceActionResult(false, "no-backup", false, 0, 0));
        }
        var restored = 0;
        foreach (var item in items)
        {
            // Checked per item, so items processed before a cancellation stay restored.
            cancellationToken.ThrowIfCancellationRequested();
            // Items already marked as restored are skipped, so a repeated undo does not write
            // backup values again.
            if (store.Read("backup", CompletionName(item.Id)) != 1)
            {
                for (var index = 0; index < item.Targets.Length; index++)
                {
                    var target = item.Targets[index];
                    // int.MinValue is stored if the value didn't exist before apply — restore as "absent" (delete), not 0.
                    var original = store.Read("backup", BackupName(item.Id, index))!.Value;
                    if (original == int.MinValue)
                    {
                        store.Delete(target.Key, target.Name);
                    }
                    else
                    {
                        store.Write(target.Key, target.Name, original);
                    }
                    // Counts restored targets, the same unit ApplyAsync uses for its writes.
                    restored++;
                }
                // The marker is written before the backups are deleted. If a deletion then fails,
                // the next undo will not restore from a partial set, and DetectAsync still sees
                // the leftover entries through its any-backup rule.
                store.Write("backup", CompletionName(item.Id), 1);
            }
            // This also runs for items that were already marked, which clears backups left behind
            // by an earlier interrupted undo.
            for (var index = 0; index < item.Targets.Length; index++)
            {
                store.Delete("backup", BackupName(item.Id, index));
            }
        }
        progress.Report(new OperationProgress(100, "optimization.restored"));
        return Task.FromResult(new ServiceActionResult(true, "optimization-restored", NeedsRestart(items), restored, 0));
    }
    /// <summary>
    /// Each item is undone separately, so one failing item does not stop the rest.
    /// </summary>
    public async Task<ServiceActionResult> UndoAllBackedUpAsync(IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Selects every catalog item, supported or not, with at least one backup entry, whether or
        // not it is marked. A marked item with a leftover entry is included and succeeds without
        // restoring anything.
        var ids = Catalog.Where(item => item.Targets.Select((_, index) => BackupName(item.Id, index)).Any(name => store.Read("backup", name).HasValue))
            .Select(item => item.Id).ToArray();
        var failed = 0;
        var restart = false;
        foreach (var id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Each call reports its own progress at 100, so progress reaches 100 once per
                // item.
                var result = await UndoAsync([id], progress, cancellationToken).ConfigureAwait(false);
                // A rejected result, such as no-backup for an unmarked item with only some
                // backups, counts as a failure without throwing.
                if (!result.Accepted)
                {
                    failed++;
                }
                restart |= result.RequiresRestart;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException
                or System.Runtime.InteropServices.COMException)
            {
                // Only the listed store-access exceptions are counted as failures. Anything else,
                // including cancellation, propagates and ends the loop.
                failed++;
            }
        }
        // The success count is items attempted minus failures. For example, 5 items with 1 failure
        // give 4 and 1 with status optimization-restore-partial.
        return new ServiceActionResult(failed == 0, failed == 0 ? "optimization-restored" : "optimization-restore-partial", restart, ids.Length - failed, failed);
    }
    /// <summary>
    /// Both conditions must hold: the build is new enough or the item is not Windows 11-only, and
    /// machine changes are allowed or no target sits under a protected key. On an older build
    /// without administrator rights, hide-widgets fails the first condition and minimal-telemetry
    /// fails the second.
    /// </summary>
    private bool IsSupported(CatalogItem item) =>
        (windowsBuild >= WindowsSupportPolicy.Windows11MinimumBuild || !Windows11OnlyIds.Contains(item.Id))
        && (canChangeMachine || !item.Targets.Any(target => MachineKeys.Contains(target.Key) || AdminOnlyUserKeys.Contains(target.Key)));
    private static bool NeedsRestart(IEnumerable<CatalogItem> items) =>
        items.Any(item => RestartRequiredIds.Contains(item.Id));
    /// <summary>
    /// Returns null for an empty request, for any unknown id, or, when requireSupported is set, for
    /// any unsupported item. Otherwise it returns the items in request order with duplicates
    /// removed, so ["dark-mode","dark-mode"] yields one item.
    /// </summary>
    private CatalogItem[]? ResolveItems(IReadOnlyList<string> optimizationIds, bool requireSupported)
    {
        var wanted = optimizationIds.Distinct(StringComparer.Ordinal).ToArray();
        if (wanted.Length == 0)
        {
            return null;
        }
        // Ids are matched ordinally, so "Dark-Mode" counts as unknown and rejects the whole
        // request.
        var items = wanted.Select(id => Catalog.FirstOrDefault(item => item.Id.Equals(id, StringComparison.Ordinal))).ToArray();
        return items.Any(item => item is null || (requireSupported && !IsSupported(item!))) ? null : items.Select(item => item!).ToArray();
    }
    /// <summary>
    /// Marker name for dark-mode is dark-mode.restore-completed. A value of 1 means the item has
    /// been restored and its backups no longer count as pending.
    /// </summary>
    private static string CompletionName(string id) => id + ".restore-completed";
    /// <summary>
    /// Index 0 has no number: dark-mode's two targets back up to dark-mode.previous and
    /// dark-mode.1.previous.
    /// </summary>
    private static string BackupName(string optimizationId, int targetIndex) =>
        targetIndex == 0 ? optimizationId + ".previous" : $"{optimizationId}.{targetIndex}.previous";
    /// <summary>
    /// Key is one of the logical names the store understands, and the same names are matched
    /// against MachineKeys. AppliedValue is the DWORD held as an int.
    /// </summary>
    private sealed record RegistryTarget(string Key, string Name, int AppliedValue);
    /// <summary>
    /// Targets is a params array, so catalog entries list their targets inline. Their order sets
    /// the backup indexes used by BackupName.
    /// </summary>
    private sealed record CatalogItem(string Id, string Name, string Description, string Category, RiskLevel Risk, params RegistryTarget[] Targets);
}
