/*
 * Drives the home dashboard in three ways: it runs a one-shot system analysis through the
 * operation coordinator, streams live hardware readings into gauges and rolling graphs, and loads
 * the past hour of stored health samples plus recent game sessions. ActivateAsync is the entry
 * point. Each activation refreshes sponsored content and history, and the first one also starts a
 * monitoring loop that lasts as long as the instance. Live samples are marshaled to the
 * synchronization context captured at construction, and each one may trigger a throttled history
 * refresh. Analysis results go straight into nullable fields, where null means not yet analyzed,
 * so each step raises notifications for the summaries derived from them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Application.Operations;
using Zenrevio.Application.Profiles;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App.ViewModels;

public sealed class HomePageViewModel : PageViewModel
{
    /// <summary>
    /// Cap on the rolling live buffers. Push trims each queue back to this many samples, so the
    /// small graphs show at most the latest 40 readings.
    /// </summary>
    private const int LiveHistoryLength = 40;
    /// <summary>
    /// Throttle for history reloads driven by live samples. ApplyLiveMetrics compares it against
    /// historyRefreshedAt before starting another RefreshHistoryAsync.
    /// </summary>
    private static readonly TimeSpan HistoryRefreshInterval = TimeSpan.FromMinutes(1);
    private readonly HealthHistoryStore? history;
    private readonly GameSessionStore? sessions;
    private readonly IGameLibraryService? library;
    /// <summary>
    /// Filled once through ??= in RefreshHistoryAsync and reused by GameName. While it stays null,
    /// names fall back to the title-cased process name.
    /// </summary>
    private IReadOnlyList<GameInfo>? knownGames;
    private readonly OperationCoordinator coordinator;
    private readonly NotificationCenter notifications;
    private readonly AppState state;
    private readonly IInstalledApplicationService applications;
    private readonly IDriverService drivers;
    private readonly ICleanupService cleanup;
    private readonly IStartupService startup;
    private readonly ISystemHealthService health;
    private readonly IHardwareMonitorService hardwareMonitor;
    private readonly IErrorReportingService? errorReporting;
    private readonly SponsoredContentService? sponsoredContent;
    /// <summary>
    /// Exists only while an analysis runs. RunAnalysisAsync creates it, and its finally block
    /// disposes it and sets it back to null, so the cancel command's ?. does nothing when idle.
    /// </summary>
    private CancellationTokenSource? operationCancellation;
    private double operationProgress;
    private string operationStatus;
    private bool isOperationRunning;
    private string recentActivityText;
    /// <summary>
    /// These nullable counts double as the "analyzed yet" flag. Each summary shows NotAnalyzed
    /// while its count is null and a formatted figure once a scan has set it.
    /// </summary>
    private int? installedApplicationCount;
    private int? activeDriverCount;
    private long? reclaimableBytes;
    private int? startupEntryCount;
    private int? healthyCheckCount;
    private int? healthCheckCount;
    private bool liveMonitoringStarted;
    private double? cpuUsage;
    private double? memoryUsage;
    private double? diskUsage;
    private double? networkReceiveBytesPerSecond;
    private double? networkSendBytesPerSecond;
    private double? uptimeSeconds;
    /// <summary>
    /// Mutable rolling buffers, touched only through Push from ApplyLiveMetrics. Push hands out
    /// array copies, so bound graphs receive a new reference on every sample.
    /// </summary>
    private readonly Queue<double> cpuLive = new();
    private readonly Queue<double> memoryLive = new();
    private IReadOnlyList<double> cpuLiveValues = [];
    private IReadOnlyList<double> memoryLiveValues = [];
    private IReadOnlyList<double> hourCpuValues = [];
    private IReadOnlyList<double> hourMemoryValues = [];
    private IReadOnlyList<double> lastGameCpuValues = [];
    private IReadOnlyList<WeeklyGameItem> weeklyGames = [];
    private IReadOnlyList<HealthCheckResult> healthResults = [];
    private string lastGameName = string.Empty;
    private string lastGameDetail = string.Empty;
    private string lastGameSummary = string.Empty;
    private string weeklyTotalText = string.Empty;
    /// <summary>
    /// Starts at MinValue so the first live sample always exceeds the refresh interval and triggers
    /// a history load.
    /// </summary>
    private DateTimeOffset historyRefreshedAt = DateTimeOffset.MinValue;
    private SponsoredCampaign? currentSponsor;
    private const string FullVersionUrl = "https://zenrevio.example/full-version";
    /// <summary>
    /// Captured at construction time, so live samples can only be marshaled to the UI thread if the
    /// view model is created on it. When this is null, samples are applied on whatever thread the
    /// monitor loop resumes on.
    /// </summary>
    private readonly SynchronizationContext? uiContext = SynchronizationContext.Current;

    public HomePageViewModel(
        LocalizationService localization,
        OperationCoordinator coordinator,
        NotificationCenter notifications,
        AppState state,
        IInstalledApplicationService applications,
        IDriverService drivers,
        ICleanupService cleanup,
        IStartupService startup,
        ISystemHealthService health,
        IHardwareMonitorService hardwareMonitor,
        IErrorReportingService? errorReporting = null,
        SponsoredContentService? sponsoredContent = null,
        HealthHistoryStore? history = null,
        GameSessionStore? sessions = null,
        IGameLibraryService? library = null)
        : base(localization, "NavHome")
    {
        this.coordinator = coordinator;
        this.notifications = notifications;
        this.state = state;
        this.applications = applications;
        this.drivers = drivers;
        this.cleanup = cleanup;
        this.startup = startup;
        this.health = health;
        this.hardwareMonitor = hardwareMonitor;
        this.errorReporting = errorReporting;
        this.sponsoredContent = sponsoredContent;
        this.history = history;
        this.sessions = sessions;
        this.library = library;
        operationStatus = localization["AnalysisReady"];
        recentActivityText = localization["NoRecentActivity"];
        // Analyze and Cancel are mutually exclusive through IsOperationRunning, whose setter
        // raises NotifyCanExecuteChanged on both commands whenever the flag flips.
        AnalyzeSystemCommand = new AsyncRelayCommand(_ => RunAnalysisAsync(), _ => !IsOperationRunning);
        CancelAnalysisCommand = new RelayCommand(_ => operationCancellation?.Cancel(), _ => IsOperationRunning);
        OpenSponsorCommand = new RelayCommand(_ => OpenSponsor(), _ => HasSponsoredContent);
        OpenFullVersionCommand = new RelayCommand(_ => OpenFullVersion());
        // A settings change can alter both the selected profiles and the active sponsored
        // campaign, so both are re-evaluated.
        state.SettingsChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SelectedProfiles));
            RefreshSponsoredContent();
        };
        // Snapshots for every coordinator operation arrive here, and ApplyOperationSnapshot
        // ignores all but the system-analysis one.
        coordinator.OperationChanged += ApplyOperationSnapshot;
        localization.PropertyChanged += (_, _) =>
        {
            // The status is reset only when idle, so switching language mid-scan does not
            // overwrite the progress text of the running step.
            if (!IsOperationRunning)
            {
                OperationStatus = localization["AnalysisReady"];
            }

            OnPropertyChanged(nameof(HealthSummary));
            OnPropertyChanged(nameof(ApplicationsSummary));
            OnPropertyChanged(nameof(DriversSummary));
            OnPropertyChanged(nameof(CleanupSummary));
            OnPropertyChanged(nameof(StartupSummary));
            OnPropertyChanged(nameof(UptimeText));
            OnPropertyChanged(nameof(SponsorTitle));
            OnPropertyChanged(nameof(SponsorDescription));
            OnPropertyChanged(nameof(SponsoredLabel));
            OnPropertyChanged(nameof(HomeStatusTitle));
            OnPropertyChanged(nameof(HealthIssues));
            // History is reloaded because the game durations and session end times are formatted
            // with the current culture's strings.
            _ = RefreshHistoryAsync();
        };
        RefreshSponsoredContent();
    }

    public AsyncRelayCommand AnalyzeSystemCommand { get; }
    public RelayCommand CancelAnalysisCommand { get; }
    public RelayCommand OpenSponsorCommand { get; }
    public RelayCommand OpenFullVersionCommand { get; }

    public bool IsStoreEdition => DistributionPolicy.IsStoreEdition;
    public bool HasSponsoredContent => currentSponsor is not null;
    /// <summary>
    /// Turkish UI culture selects the Tr fields, and every other language uses En. With no
    /// campaign, both title and description are empty.
    /// </summary>
    public string SponsorTitle
        => Localization.Culture.TwoLetterISOLanguageName == "tr"
            ? currentSponsor?.TitleTr ?? string.Empty
            : currentSponsor?.TitleEn ?? string.Empty;
    public string SponsorDescription
        => Localization.Culture.TwoLetterISOLanguageName == "tr"
            ? currentSponsor?.DescriptionTr ?? string.Empty
            : currentSponsor?.DescriptionEn ?? string.Empty;
    public string SponsoredLabel => Localization["SponsoredLabel"];
    /// <summary>
    /// Known profile ids are localized, and unknown ids are shown raw. For example, ["gamer",
    /// "custom"] becomes the localized gamer name followed by " · custom".
    /// </summary>
    public string SelectedProfiles => state.Settings.SelectedProfiles.Length == 0
        ? Localization["NoProfileSelected"]
        : string.Join(" · ", state.Settings.SelectedProfiles.Select(ProfileDisplayName));
    /// <summary>
    /// Both counts must be present. They are set together in RunAnalysisAsync, so in practice they
    /// become non-null at the same time.
    /// </summary>
    public string HealthSummary => healthyCheckCount is not null && healthCheckCount is not null
        ? string.Format(Localization["HealthSummaryFormat"], healthyCheckCount, healthCheckCount)
        : Localization["NotAnalyzed"];
    public string ApplicationsSummary => installedApplicationCount is not null
        ? string.Format(Localization["ApplicationsSummaryFormat"], installedApplicationCount)
        : Localization["NotAnalyzed"];
    public string DriversSummary => activeDriverCount is not null
        ? string.Format(Localization["DriversSummaryFormat"], activeDriverCount)
        : Localization["NotAnalyzed"];
    public string CleanupSummary => reclaimableBytes is not null
        ? WindowsSystemInformationService.FormatBytes(reclaimableBytes.Value)
        : Localization["NotAnalyzed"];
    public string StartupSummary => startupEntryCount is not null
        ? string.Format(Localization["StartupSummaryFormat"], startupEntryCount)
        : Localization["NotAnalyzed"];

    // Live readings from the hardware sensor layer. Null until the monitor's first
    // sample arrives; the gauges simply stay blank rather than jumping to 0 or showing junk.
    public double? CpuUsage
    {
        get => cpuUsage;
        private set
        {
            // The dependent text is re-raised only when SetProperty reports an actual change, so
            // repeated identical samples cause no extra UI refresh.
            if (SetProperty(ref cpuUsage, value))
            {
                OnPropertyChanged(nameof(CpuUsageText));
            }
        }
    }

    public double? MemoryUsage
    {
        get => memoryUsage;
        private set
        {
            if (SetProperty(ref memoryUsage, value))
            {
                OnPropertyChanged(nameof(MemoryUsageText));
            }
        }
    }

    public double? DiskUsage
    {
        get => diskUsage;
        private set
        {
            if (SetProperty(ref diskUsage, value))
            {
                OnPropertyChanged(nameof(DiskUsageText));
            }
        }
    }

    public double? NetworkReceiveBytesPerSecond
    {
        get => networkReceiveBytesPerSecond;
        private set
        {
            // Receive and send both feed the single NetworkUsageText, which shows a dash until
            // both rates have a value.
            if (SetProperty(ref networkReceiveBytesPerSecond, value))
            {
                OnPropertyChanged(nameof(NetworkUsageText));
            }
        }
    }

    public double? NetworkSendBytesPerSecond
    {
        get => networkSendBytesPerSecond;
        private set
        {
            if (SetProperty(ref networkSendBytesPerSecond, value))
            {
                OnPropertyChanged(nameof(NetworkUsageText));
            }
        }
    }

    public double? UptimeSeconds
    {
        get => uptimeSeconds;
        private set
        {
            if (SetProperty(ref uptimeSeconds, value))
            {
                OnPropertyChanged(nameof(UptimeText));
            }
        }
    }

    /// <summary>
    /// FormatPercentage clamps to 0–100 and rounds to a whole number. For example, 37.6 becomes
    /// "38%", and 104 becomes "100%".
    /// </summary>
    public string CpuUsageText => FormatPercentage(CpuUsage);
    public string MemoryUsageText => FormatPercentage(MemoryUsage);
    public string DiskUsageText => FormatPercentage(DiskUsage);
    /// <summary>One combined network readout: ↓ receive · ↑ send.</summary>
    public string NetworkUsageText => NetworkReceiveBytesPerSecond is null || NetworkSendBytesPerSecond is null
        ? "—"
        : "↓ " + FormatRate(NetworkReceiveBytesPerSecond.Value) + " · ↑ " + FormatRate(NetworkSendBytesPerSecond.Value);
    public string UptimeText => UptimeSeconds is null ? "—" : FormatUptime(UptimeSeconds.Value);

    /// <summary>
    /// A single 0–100 figure summarising the latest checkup (higher is better). Only
    /// derived from a real scan — there is no fabricated fallback, so it stays <c>null</c>
    /// (rendered as a dash) until one has actually run.
    /// </summary>
    public double? HealthScore => healthyCheckCount is null || healthCheckCount is null or 0
        ? null
        : 100.0 * healthyCheckCount.Value / healthCheckCount.Value;

    /// <summary>
    /// Below 85 counts as needing attention. For example, 5 healthy of 6 gives 83.3, which triggers
    /// attention, while 6 of 6 gives 100. A null score, before any scan or with zero checks, never
    /// triggers attention.
    /// </summary>
    public bool IsHealthAttention => HealthScore is { } score && score < 85;

    /// <summary>
    /// The concrete problems behind a below-healthy score, each tied to the tool that
    /// fixes it (the drive → Cleanup, memory/processes → Sensors). Only populated once a
    /// scan has run; checks that came back healthy are not listed.
    /// </summary>
    public IReadOnlyList<HealthIssueItem> HealthIssues => healthResults
        .Where(result => result.State != "healthy")
        .Select(result => result.Id switch
        {
            "system-drive" => new HealthIssueItem(
                Localization[result.Title],
                Localization["HealthIssueDiskDetail"],
                Localization["NavCleanup"],
                "cleanup"),
            "memory" => new HealthIssueItem(
                Localization[result.Title],
                Localization["HealthIssueMemoryDetail"],
                Localization["NavSensors"],
                "sensors"),
            "pending-restart" => new HealthIssueItem(
                Localization[result.Title],
                Localization["HealthIssueRestartDetail"],
                null,
                null),
            "windows-version" => new HealthIssueItem(
                Localization[result.Title],
                Localization["HealthIssueWindowsDetail"],
                null,
                null),
            _ => new HealthIssueItem(Localization[result.Title], string.Empty, null, null),
        })
        .ToArray();

    /// <summary>
    /// The score is rounded with no decimals, so 83.33 is shown as "83".
    /// </summary>
    public string HealthScoreText => HealthScore is { } score ? $"{score:0}" : "—";

    /// <summary>"Good", "Needs attention", or unknown until a scan has run.</summary>
    public string HomeStatusTitle => HealthScore is { } score && score >= 85
        ? Localization["HomeStatusGood"]
        : HealthScore is null
            ? Localization["HomeStatusUnknown"]
            : Localization["HomeStatusAttention"];

    /// <summary>
    /// The rolling CPU history the small line graph draws — the latest LiveHistoryLength
    /// samples, oldest first. Empty until the monitor has produced its first reading.
    /// </summary>
    public IReadOnlyList<double> CpuLiveValues
    {
        get => cpuLiveValues;
        private set => SetProperty(ref cpuLiveValues, value);
    }

    public IReadOnlyList<double> MemoryLiveValues
    {
        get => memoryLiveValues;
        private set => SetProperty(ref memoryLiveValues, value);
    }

    /// <summary>
    /// The past hour from the on-disk health history. Kept independent of whether
    /// this session has produced samples, so the graphs have context the moment the page
    /// opens instead of starting empty every time.
    /// </summary>
    public IReadOnlyList<double> HourCpuValues
    {
        get => hourCpuValues;
        private set
        {
            // HasHourData depends only on the CPU series, so only this setter raises it. The
            // memory series is loaded in the same refresh.
            if (SetProperty(ref hourCpuValues, value))
            {
                OnPropertyChanged(nameof(HasHourData));
            }
        }
    }

    public IReadOnlyList<double> HourMemoryValues
    {
        get => hourMemoryValues;
        private set => SetProperty(ref hourMemoryValues, value);
    }

    /// <summary>
    /// A line needs at least two points, so a single stored sample still counts as no hour data.
    /// </summary>
    public bool HasHourData => HourCpuValues.Count >= 2;

    /// <summary>
    /// The last completed game session. Empty until one has ended and Zenrevio
    /// was running alongside it — there is no generic "last played" view behind this,
    /// only windows that demonstrably covered a game.
    /// </summary>
    public string LastGameName
    {
        get => lastGameName;
        private set
        {
            if (SetProperty(ref lastGameName, value))
            {
                OnPropertyChanged(nameof(HasLastGame));
            }
        }
    }

    /// <summary>
    /// Derived purely from the name, so the last-game panel appears only after RefreshHistoryAsync
    /// has found a latest session.
    /// </summary>
    public bool HasLastGame => !string.IsNullOrEmpty(LastGameName);
    public string LastGameDetail
    {
        get => lastGameDetail;
        private set => SetProperty(ref lastGameDetail, value);
    }

    public string LastGameSummary
    {
        get => lastGameSummary;
        private set => SetProperty(ref lastGameSummary, value);
    }

    public IReadOnlyList<double> LastGameCpuValues
    {
        get => lastGameCpuValues;
        private set => SetProperty(ref lastGameCpuValues, value);
    }

    public IReadOnlyList<WeeklyGameItem> WeeklyGames
    {
        get => weeklyGames;
        private set
        {
            if (SetProperty(ref weeklyGames, value))
            {
                OnPropertyChanged(nameof(HasWeeklyGames));
            }
        }
    }

    /// <summary>
    /// Raised from the WeeklyGames setter, which is assigned in each history refresh that reaches
    /// the session store.
    /// </summary>
    public bool HasWeeklyGames => WeeklyGames.Count > 0;

    public string WeeklyTotalText
    {
        get => weeklyTotalText;
        private set => SetProperty(ref weeklyTotalText, value);
    }

    /// <summary>
    /// Cheap and synchronous: both refreshes are fire-and-forget. The flag ensures repeated
    /// navigation to the page never starts a second monitoring loop.
    /// </summary>
    public override Task ActivateAsync()
    {
        RefreshSponsoredContent();
        _ = RefreshHistoryAsync();
        if (!liveMonitoringStarted)
        {
            liveMonitoringStarted = true;
            _ = ObserveLiveMetricsAsync();
        }
        return Task.CompletedTask;
    }

    private void RefreshSponsoredContent()
    {
        // Evaluated against the current settings and the current UTC time, so a campaign can
        // appear or expire between activations.
        currentSponsor = sponsoredContent?.GetActiveCampaign(state.Settings, DateTimeOffset.UtcNow);
        OnPropertyChanged(nameof(HasSponsoredContent));
        OnPropertyChanged(nameof(SponsorTitle));
        OnPropertyChanged(nameof(SponsorDescription));
        // The sponsor command's CanExecute reads HasSponsoredContent, so it must be re-queried
        // whenever the campaign changes.
        OpenSponsorCommand.NotifyCanExecuteChanged();
    }

    private void OpenFullVersion()
    {
        try
        {
            // UseShellExecute makes the OS open the address with its default handler. Any failure
            // is turned into a notification carrying the address as its message, so it can still
            // be reached by hand.
            Process.Start(new ProcessStartInfo(FullVersionUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            notifications.Publish(Localization["FullVersionTitle"], FullVersionUrl, NotificationLevel.Error);
        }
    }

    private void OpenSponsor()
    {
        // The campaign is re-read first so a campaign that has expired since the page was shown is
        // not opened. A missing campaign or destination simply returns.
        RefreshSponsoredContent();
        var destination = currentSponsor?.DestinationUrl;
        if (destination is null)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
        }
        catch (Exception)
        {
            notifications.Publish(Localization["SponsoredLabel"], Localization["SponsorOpenFailed"], NotificationLevel.Error);
        }
    }

    public double OperationProgress
    {
        get => operationProgress;
        private set => SetProperty(ref operationProgress, value);
    }

    public string OperationStatus
    {
        get => operationStatus;
        private set => SetProperty(ref operationStatus, value);
    }

    public bool IsOperationRunning
    {
        get => isOperationRunning;
        private set
        {
            // The command states and IsOperationIdle are refreshed only on a real transition,
            // keeping the Analyze and Cancel buttons consistent with the flag.
            if (SetProperty(ref isOperationRunning, value))
            {
                AnalyzeSystemCommand.NotifyCanExecuteChanged();
                CancelAnalysisCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(IsOperationIdle));
            }
        }
    }

    public bool IsOperationIdle => !IsOperationRunning;

    public string RecentActivityText
    {
        get => recentActivityText;
        private set => SetProperty(ref recentActivityText, value);
    }

    /// <summary>
    /// Runs five scans in a fixed order inside the coordinator, reporting progress at 10, 30, 50,
    /// 70 and 90, then sets 100 on success. Results are shown step by step, so a failure or cancel
    /// midway keeps whatever earlier steps already filled in.
    /// </summary>
    private async Task RunAnalysisAsync()
    {
        // A fresh source is created for each run, and its token is what the cancel command cancels
        // through the coordinator and each scan.
        operationCancellation = new CancellationTokenSource();
        IsOperationRunning = true;
        OperationProgress = 0;
        OperationStatus = Localization["OperationPreparing"];
        var descriptor = new OperationDescriptor(
            "system-analysis",
            Localization["AnalyzeSystem"],
            Localization["SystemAnalysisDescription"],
            "system-analysis",
            CanCancel: false,
            RequiresElevation: false);
        try
        {
            await coordinator.RunAsync(
                descriptor,
                async (progress, cancellationToken) =>
                {
                    progress.Report(new OperationProgress(10, Localization["AnalyzingHealth"]));
                    // The whole result list is replaced rather than merged. HealthIssues is
                    // recomputed from it on each read.
                    healthResults = await health.ScanAsync(cancellationToken);
                    // The count is shown as "healthy of total", so it must only count checks
                    // that actually came back healthy — not every non-critical one.
                    healthyCheckCount = healthResults.Count(item => item.State == "healthy");
                    healthCheckCount = healthResults.Count;
                    // The counts are written to fields directly, bypassing any setter, so every
                    // property derived from them has to be raised by hand here.
                    OnPropertyChanged(nameof(HealthIssues));
                    OnPropertyChanged(nameof(HealthSummary));
                    OnPropertyChanged(nameof(HealthScore));
                    OnPropertyChanged(nameof(HealthScoreText));
                    OnPropertyChanged(nameof(IsHealthAttention));
                    OnPropertyChanged(nameof(HomeStatusTitle));
                    progress.Report(new OperationProgress(30, Localization["AnalyzingApplications"]));
                    var apps = await applications.GetInstalledAsync(cancellationToken);
                    installedApplicationCount = apps.Count;
                    OnPropertyChanged(nameof(ApplicationsSummary));
                    progress.Report(new OperationProgress(50, Localization["AnalyzingDrivers"]));
                    var activeDrivers = await drivers.ScanAsync(cancellationToken);
                    activeDriverCount = activeDrivers.Count;
                    OnPropertyChanged(nameof(DriversSummary));
                    progress.Report(new OperationProgress(70, Localization["AnalyzingCleanup"]));
                    var cleanupTargets = await cleanup.AnalyzeAsync(cancellationToken);
                    reclaimableBytes = cleanupTargets.ReclaimableBytes;
                    OnPropertyChanged(nameof(CleanupSummary));
                    progress.Report(new OperationProgress(90, Localization["AnalyzingStartup"]));
                    var startupEntries = await startup.GetEntriesAsync(cancellationToken);
                    startupEntryCount = startupEntries.Count;
                    OnPropertyChanged(nameof(StartupSummary));
                },
                operationCancellation.Token);
            // Reached only if every step completed without throwing.
            OperationProgress = 100;
            OperationStatus = Localization["OperationCompleted"];
            notifications.Publish(
                Localization["OperationCompleted"],
                Localization["SystemAnalysisCompleted"],
                NotificationLevel.Success);
        }
        catch (OperationCanceledException)
        {
            // Progress is left at the value of the step that was interrupted, and only the status
            // and notification change.
            OperationStatus = Localization["OperationCancelled"];
            notifications.Publish(
                Localization["OperationCancelled"],
                Localization["SystemAnalysisCancelled"],
                NotificationLevel.Information);
        }
        catch (Exception)
        {
            // The failure is recorded before the user-facing status is set. ReportFailureAsync
            // swallows its own errors, so this await cannot replace the original outcome.
            await ReportFailureAsync("system-analysis.failed");
            OperationStatus = Localization["OperationFailed"];
            notifications.Publish(
                Localization["OperationFailed"],
                SafeFailureMessage,
                NotificationLevel.Error);
        }
        finally
        {
            // Disposing and clearing here, on every exit path, makes a later cancel press a no-op
            // and lets the next run create its own source.
            operationCancellation.Dispose();
            operationCancellation = null;
            IsOperationRunning = false;
        }
    }

    /// <summary>
    /// Feeds the live system graphs. The monitor is polled for the whole lifetime of
    /// the Home screen — not only while a manual Analyze runs. This is what populates
    /// Performance Activity's CPU/Memory/Disk/Network gauges and the rolling graphs.
    /// </summary>
    private async Task ObserveLiveMetricsAsync()
    {
        try
        {
            // No cancellation is passed, so the loop runs until the monitor sequence ends or
            // throws.
            await foreach (var metrics in hardwareMonitor.MonitorAsync(CancellationToken.None))
            {
                // When no context was captured, or this code is already on it, the sample is
                // applied inline. Otherwise it is posted so that property changes are raised on
                // the UI thread.
                if (uiContext is null || SynchronizationContext.Current == uiContext)
                {
                    ApplyLiveMetrics(metrics);
                }
                else
                {
                    // Post is asynchronous. Each iteration captures its own metrics variable, so
                    // queued callbacks apply the sample they were posted with.
                    uiContext.Post(_ => ApplyLiveMetrics(metrics), null);
                }
            }
        }
        catch (Exception)
        {
            // The monitor can end when the app closes. The last local sample stays visible.
        }
    }

    private void ApplyLiveMetrics(IReadOnlyDictionary<string, double> metrics)
    {
        // ReadMetric turns missing, NaN, infinite or negative readings into null, which blanks the
        // gauge instead of showing a bad number.
        CpuUsage = ReadMetric(metrics, "cpu-used-percent");
        MemoryUsage = ReadMetric(metrics, "memory-used-percent");
        DiskUsage = ReadMetric(metrics, "system-drive-used-percent");
        NetworkReceiveBytesPerSecond = ReadMetric(metrics, "network-receive-bytes-per-second");
        NetworkSendBytesPerSecond = ReadMetric(metrics, "network-send-bytes-per-second");
        UptimeSeconds = ReadMetric(metrics, "uptime-seconds");
        // Push ignores null values, so a missing reading leaves a gap-free graph showing the
        // previous samples rather than inserting a zero.
        CpuLiveValues = Push(cpuLive, CpuUsage);
        MemoryLiveValues = Push(memoryLive, MemoryUsage);
        // For example, the first sample refreshes immediately because of MinValue. Later samples
        // trigger a reload only once more than a minute has passed since the last refresh began,
        // whichever caller started it.
        if (DateTimeOffset.UtcNow - historyRefreshedAt > HistoryRefreshInterval)
        {
            _ = RefreshHistoryAsync();
        }
    }

    /// <summary>Appends one sample to a rolling buffer and returns it oldest-first for the graph.</summary>
    private static IReadOnlyList<double> Push(Queue<double> buffer, double? value)
    {
        // Only real readings enter the buffer, and a null still returns the current contents. For
        // example, with 40 stored, the 41st value is enqueued and the oldest dequeued, leaving 40.
        if (value is not null)
        {
            buffer.Enqueue(value.Value);
            while (buffer.Count > LiveHistoryLength)
            {
                buffer.Dequeue();
            }
        }

        // ToArray copies the queue oldest first, so the caller gets a new list each call and the
        // queue itself is never exposed.
        return buffer.ToArray();
    }

    /// <summary>
    /// File I/O is done off the UI thread, with only the shaped values handed back for
    /// property updates.
    /// </summary>
    private async Task RefreshHistoryAsync()
    {
        // Stamped before any await so that live samples arriving during a slow reload do not start
        // overlapping refreshes.
        historyRefreshedAt = DateTimeOffset.UtcNow;
        try
        {
            // The library is scanned at most once per instance. Without a library service, the
            // field stays null and names fall back to title-casing.
            knownGames ??= library is null
                ? null
                : await library.ScanAsync(CancellationToken.None);
            var now = DateTimeOffset.UtcNow;
            // Only the last hour of stored samples is read, on a worker thread. Without a history
            // store, the hour graphs are set to empty.
            var trend = history is null
                ? []
                : await Task.Run(() => history.ReadSince(now.AddHours(-1)));
            HourCpuValues = [.. trend.Select(sample => sample.Cpu)];
            HourMemoryValues = [.. trend.Select(sample => sample.Memory)];
            // Without a session store, the game panels keep whatever they held before, which is
            // empty on a new instance.
            if (sessions is null)
            {
                return;
            }

            // Both session queries share one background task, and the weekly window is the last
            // seven days from the same now as the hour trend.
            var (latest, totals) = await Task.Run(() => (
                sessions.Latest(),
                sessions.TotalsSince(now.AddDays(-7))
            ));
            // With no latest session, the last-game fields are left untouched rather than cleared.
            if (latest is not null)
            {
                // Samples are read from the session start and then cut at its end, so the CPU
                // series covers only the game's own window.
                var stats = history is null
                    ? []
                    : await Task.Run(() => history.ReadSince(latest.Start).Where(sample => sample.Time <= latest.End).ToArray());
                var sessionStats = GameSessionSummary.Create(stats);
                LastGameName = GameName(latest.ProcessName);
                // The detail pairs the duration with the local end time in the culture's short "g"
                // date-time pattern, for example a duration followed by " · " and a date and time.
                LastGameDetail = FormatDuration(latest.End - latest.Start) + " · "
                    + latest.End.ToLocalTime().ToString("g", Localization.Culture);
                // When the summary object is null, the CPU average and peak line is left empty
                // instead of showing zeros.
                LastGameSummary = sessionStats is null
                    ? string.Empty
                    : string.Format(Localization["HomeSessionCpuFormat"], sessionStats.AverageCpu, sessionStats.PeakCpu);
                LastGameCpuValues = [.. stats.Select(sample => sample.Cpu)];
            }

            // The first total is the 100% reference for the bar widths. For example, with 120
            // minutes first and 30 minutes for another game, that game's bar is 25.
            var longest = totals.Count != 0 ? totals[0].Total.TotalMinutes : 0;
            // At most four games are listed, each with a display name, a duration and a bar
            // percentage. A non-positive reference sets every bar to 0.
            WeeklyGames = [.. totals.Take(4).Select(item => new WeeklyGameItem(
                GameName(item.ProcessName),
                FormatDuration(item.Total),
                longest <= 0 ? 0 : 100 * item.Total.TotalMinutes / longest))];
            // The weekly total sums every session total by ticks, including games beyond the four
            // shown.
            WeeklyTotalText = totals.Count == 0
                ? string.Empty
                : string.Format(
                    Localization["HomeWeeklyTotalFormat"],
                    FormatDuration(TimeSpan.FromTicks(totals.Sum(item => item.Total.Ticks))));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Observability never blocks or fails the page.
        }
    }

    /// <summary>
    /// Process names are compared after GameProcessName.Normalize on both sides. With no match, the
    /// raw name is title-cased with the current culture, so "hollowknight" becomes "Hollowknight".
    /// </summary>
    private string GameName(string processName)
        => knownGames?.FirstOrDefault(game =>
               GameProcessName.Normalize(game.ProcessName) == GameProcessName.Normalize(processName))
               ?.Name
           ?? System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(processName);

    /// <summary>
    /// For an hour or more, whole hours and leftover minutes are shown, so 95 minutes gives 1 and
    /// 35. Shorter spans show at least one minute, so 20 seconds gives 1.
    /// </summary>
    private string FormatDuration(TimeSpan length)
        => length.TotalHours >= 1
            ? string.Format(Localization["DurationHoursMinutesFormat"], (int)length.TotalHours, length.Minutes)
            : string.Format(Localization["DurationMinutesFormat"], Math.Max(1, (int)length.TotalMinutes));

    /// <summary>
    /// Only finite, non-negative values pass, and anything else, including an absent key, becomes
    /// null.
    /// </summary>
    private static double? ReadMetric(IReadOnlyDictionary<string, double> metrics, string key)
        => metrics.TryGetValue(key, out var value) && double.IsFinite(value) && value >= 0
            ? value
            : null;

    private static string FormatPercentage(double? value)
        => value is null ? "—" : $"{Math.Clamp(value.Value, 0, 100):0}%";

    /// <summary>
    /// The rate is truncated to whole bytes and floored at zero before formatting, with "/s"
    /// appended.
    /// </summary>
    private static string FormatRate(double bytesPerSecond)
        => WindowsSystemInformationService.FormatBytes(
            (long)Math.Max(0, bytesPerSecond)) + "/s";

    /// <summary>
    /// Negative input is floored at zero. For example, 93784 seconds gives 1 day, 2 hours and 3
    /// minutes, and the leftover seconds are dropped.
    /// </summary>
    private string FormatUptime(double seconds)
    {
        var uptime = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return string.Format(
            Localization["UptimeFormat"],
            (int)uptime.TotalDays,
            uptime.Hours,
            uptime.Minutes);
    }

    /// <summary>
    /// Unknown profile ids fall through unchanged, so custom ids still display.
    /// </summary>
    private string ProfileDisplayName(string id) => id switch
    {
        "standard" => Localization["ProfileStandard"],
        "gamer" => Localization["ProfileGamer"],
        "developer" => Localization["ProfileDeveloper"],
        _ => id,
    };

    private void ApplyOperationSnapshot(OperationSnapshot snapshot)
    {
        // The coordinator raises this event for other operations too, so anything not tagged
        // system-analysis is ignored.
        if (snapshot.Descriptor.Id != "system-analysis")
        {
            return;
        }

        OperationProgress = snapshot.Percentage;
        // Final states map to fixed localized text. While running, the coordinator's own step text
        // is shown, falling back to Preparing when it is empty.
        OperationStatus = snapshot.Status switch
        {
            Zenrevio.Domain.Models.OperationStatus.Completed => Localization["OperationCompleted"],
            Zenrevio.Domain.Models.OperationStatus.Cancelled => Localization["OperationCancelled"],
            Zenrevio.Domain.Models.OperationStatus.Failed => Localization["OperationFailed"],
            _ => string.IsNullOrEmpty(snapshot.StatusText) ? Localization["OperationPreparing"] : snapshot.StatusText,
        };
        // Recent activity changes only once the operation has a finish time, combining its title
        // and the final status text.
        if (snapshot.FinishedAt is not null)
        {
            RecentActivityText = $"{snapshot.Descriptor.Title} — {OperationStatus}";
        }
    }

    /// <summary>
    /// Without an error-reporting service this does nothing. Otherwise it stores a fixed failure
    /// code locally and never lets a recording error escape.
    /// </summary>
    private async Task ReportFailureAsync(string code)
    {
        if (errorReporting is null)
        {
            return;
        }

        try
        {
            // Only the fixed code and a fixed English sentence are recorded, and the caught
            // exception is not passed along.
            await errorReporting.RecordLocallyAsync(
                new SafeError(code, "A Windows analysis operation failed."),
                CancellationToken.None);
        }
        catch (Exception)
        {
            // Recording the error must not obscure the operation result.
        }
    }

    /// <summary>
    /// The failure text depends on whether anonymous error reports are enabled in settings, and
    /// each choice selects its own localized message.
    /// </summary>
    private string SafeFailureMessage
        => Localization[state.Settings.AnonymousErrorReports ? "SafeErrorMessage" : "SafeErrorMessageNoLogs"];
}
