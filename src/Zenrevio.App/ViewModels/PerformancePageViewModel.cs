/*
 * Loads power plans and the hibernation and fast-startup states from the power management service
 * and exposes them as bindable properties. Plan, feature and report actions run through commands
 * that all share one IsBusy flag, and several also depend on
 * DistributionPolicy.AllowsAdministratorActions. Each mutating action goes through
 * RunMutationAsync, which publishes a notification and, on success, reloads everything through
 * RefreshAsync. Separately, ActivateAsync starts one background stream from the hardware monitor,
 * whose metric dictionaries are copied onto nullable properties on the context captured at
 * construction. Each of these values has a text twin that shows a dash when the value is missing.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App.ViewModels;

/// <summary>
/// Administrator power-plan state and narrowly typed actions.
/// </summary>
public sealed class PerformancePageViewModel : PageViewModel
{
    private readonly IPowerManagementService service;
    private readonly IConfirmationService confirmation;
    private readonly NotificationCenter notifications;
    private readonly IHardwareMonitorService hardwareMonitor;
    /// <summary>
    /// Captured when the view model is constructed, so metric updates from the monitor can be
    /// posted back to that context; when it is null, updates are applied on whatever thread
    /// delivers them.
    /// </summary>
    private readonly SynchronizationContext? uiContext = SynchronizationContext.Current;
    private bool isBusy;
    /// <summary>
    /// Set only after a successful RefreshAsync, so a failed first load is retried on the next
    /// activation.
    /// </summary>
    private bool hasLoaded;
    private PowerPlanInfo? selectedPlan;
    /// <summary>
    /// Placeholder states that the first successful refresh replaces.
    /// </summary>
    private PowerFeatureState hibernation = new(false, false, "loading");
    private PowerFeatureState fastStartup = new(false, false, "loading");
    private string statusText;
    /// <summary>
    /// Guards ActivateAsync so the monitor stream is started once per view model, even across
    /// repeated activations.
    /// </summary>
    private bool liveMonitoringStarted;
    private double? cpuUsage;
    private double? memoryUsage;
    private double? diskUsage;
    private double? networkReceiveBytesPerSecond;
    private double? networkSendBytesPerSecond;
    private double? uptimeSeconds;
    public ObservableCollection<PowerPlanInfo> Plans { get; } = [];
    public PerformancePageViewModel(
        LocalizationService localization,
        IPowerManagementService service,
        IConfirmationService confirmation,
        NotificationCenter notifications,
        IHardwareMonitorService hardwareMonitor)
        : base(localization, "NavPerformance")
    {
        this.service = service;
        this.confirmation = confirmation;
        this.notifications = notifications;
        this.hardwareMonitor = hardwareMonitor;
        statusText = localization["NotAnalyzed"];
        // Every command's CanExecute includes !IsBusy, which is why the IsBusy setter re-queries
        // all of them; the feature, Ultimate and energy-report commands also need
        // DistributionPolicy.AllowsAdministratorActions, while the battery report does not.
        RefreshCommand = new AsyncRelayCommand(
            _ => RefreshAsync(), _ => !IsBusy);
        // Disabled when nothing is selected or the selection is already the active plan; the
        // SelectedPlan setter re-queries this command.
        ActivatePlanCommand = new AsyncRelayCommand(
            _ => ActivatePlanAsync(),
            _ => !IsBusy
                && SelectedPlan is not null
                && !SelectedPlan.IsActive);
        ToggleHibernationCommand = new AsyncRelayCommand(
            _ => ToggleHibernationAsync(),
            _ => !IsBusy
                && Hibernation.IsSupported
                && DistributionPolicy.AllowsAdministratorActions);
        ToggleFastStartupCommand = new AsyncRelayCommand(
            _ => ToggleFastStartupAsync(),
            _ => !IsBusy
                && FastStartup.IsSupported
                && DistributionPolicy.AllowsAdministratorActions);
        EnableUltimateCommand = new AsyncRelayCommand(
            _ => EnableUltimateAsync(),
            _ => !IsBusy
                && DistributionPolicy.AllowsAdministratorActions);
        BatteryReportCommand = new AsyncRelayCommand(
            _ => CreateReportAsync(true),
            _ => !IsBusy);
        EnergyReportCommand = new AsyncRelayCommand(
            _ => CreateReportAsync(false),
            _ => !IsBusy && DistributionPolicy.AllowsAdministratorActions);
    }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ActivatePlanCommand { get; }
    public AsyncRelayCommand ToggleHibernationCommand { get; }
    public AsyncRelayCommand ToggleFastStartupCommand { get; }
    public AsyncRelayCommand EnableUltimateCommand { get; }
    public AsyncRelayCommand BatteryReportCommand { get; }
    public AsyncRelayCommand EnergyReportCommand { get; }
    public string Description => Localization["PerformanceDescription"];

    public PowerFeatureState Hibernation
    {
        get => hibernation;
        private set
        {
            // The status and action texts derive from this state, so they are re-announced only
            // when SetProperty reports a change.
            if (SetProperty(ref hibernation, value))
            {
                OnPropertyChanged(nameof(HibernationStatus));
                OnPropertyChanged(nameof(HibernationAction));
            }
        }
    }

    public PowerFeatureState FastStartup
    {
        get => fastStartup;
        private set
        {
            if (SetProperty(ref fastStartup, value))
            {
                OnPropertyChanged(nameof(FastStartupStatus));
                OnPropertyChanged(nameof(FastStartupAction));
            }
        }
    }

    /// <summary>
    /// Support is tested first, so an unsupported feature reads as unsupported whatever IsEnabled
    /// holds.
    /// </summary>
    public string HibernationStatus =>
        Localization[Hibernation.IsSupported
            ? Hibernation.IsEnabled
                ? "StatusEnabled"
                : "StatusDisabled"
            : "StatusUnsupported"];

    public string FastStartupStatus =>
        Localization[FastStartup.IsSupported
            ? FastStartup.IsEnabled
                ? "StatusEnabled"
                : "StatusDisabled"
            : "StatusUnsupported"];

    /// <summary>
    /// Offers the opposite of the current state, so an enabled feature shows the disable action.
    /// </summary>
    public string HibernationAction =>
        Localization[Hibernation.IsEnabled ? "ActionDisable" : "ActionEnable"];

    public string FastStartupAction =>
        Localization[FastStartup.IsEnabled ? "ActionDisable" : "ActionEnable"];

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    /// <summary>
    /// CpuUsage, MemoryUsage and DiskUsage hold percentages from the monitor, or null when a metric
    /// is missing or invalid; each setter re-announces its own text twin.
    /// </summary>
    public double? CpuUsage
    {
        get => cpuUsage;
        private set
        {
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

    /// <summary>
    /// Both network rates feed NetworkUsageText, so each setter re-announces it together with the
    /// text for its own direction.
    /// </summary>
    public double? NetworkReceiveBytesPerSecond
    {
        get => networkReceiveBytesPerSecond;
        private set
        {
            if (SetProperty(ref networkReceiveBytesPerSecond, value))
            {
                OnPropertyChanged(nameof(NetworkUsageText));
                OnPropertyChanged(nameof(DownloadRateText));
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
                OnPropertyChanged(nameof(UploadRateText));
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

    public string CpuUsageText => FormatPercentage(CpuUsage);
    public string MemoryUsageText => FormatPercentage(MemoryUsage);
    public string DiskUsageText => FormatPercentage(DiskUsage);

    /// <summary>
    /// Needs both directions; with receive 2048 and send null it shows only the dash.
    /// </summary>
    public string NetworkUsageText => NetworkReceiveBytesPerSecond.HasValue
                                      && NetworkSendBytesPerSecond.HasValue
        ? "↓ " + FormatRate(NetworkReceiveBytesPerSecond.Value)
          + "  ↑ " + FormatRate(NetworkSendBytesPerSecond.Value)
        : "—";

    public string DownloadRateText => NetworkReceiveBytesPerSecond.HasValue
        ? FormatRate(NetworkReceiveBytesPerSecond.Value)
        : "—";

    public string UploadRateText => NetworkSendBytesPerSecond.HasValue
        ? FormatRate(NetworkSendBytesPerSecond.Value)
        : "—";

    public string UptimeText => UptimeSeconds.HasValue
        ? FormatUptime(UptimeSeconds.Value)
        : "—";

    public PowerPlanInfo? SelectedPlan
    {
        get => selectedPlan;
        set
        {
            if (SetProperty(ref selectedPlan, value))
            {
                ActivatePlanCommand.NotifyCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// A change in busy state re-queries all seven commands because each CanExecute tests !IsBusy;
    /// an unchanged value returns before that.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!SetProperty(ref isBusy, value))
            {
                return;
            }
            RefreshCommand.NotifyCanExecuteChanged();
            ActivatePlanCommand.NotifyCanExecuteChanged();
            ToggleHibernationCommand.NotifyCanExecuteChanged();
            ToggleFastStartupCommand.NotifyCanExecuteChanged();
            EnableUltimateCommand.NotifyCanExecuteChanged();
            BatteryReportCommand.NotifyCanExecuteChanged();
            EnergyReportCommand.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// The metrics loop is fire-and-forget and runs independently of the refresh awaited below.
    /// </summary>
    public override async Task ActivateAsync()
    {
        if (!liveMonitoringStarted)
        {
            liveMonitoringStarted = true;
            _ = ObserveLiveMetricsAsync();
        }

        if (!hasLoaded)
        {
            await RefreshAsync();
        }
    }
    /// <summary>
    /// Returns immediately while busy, so overlapping refreshes are dropped rather than queued.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        StatusText = Localization["Loading"];
        try
        {
            // All three queries start before any await so they run concurrently; if any fails,
            // WhenAll throws into the catch before Plans is touched, so the previous list stays in
            // place.
            Task<IReadOnlyList<PowerPlanInfo>> plansTask =
                service.GetPlansAsync(CancellationToken.None);
            Task<PowerFeatureState> hibernationTask =
                service.GetHibernationStateAsync(CancellationToken.None);
            Task<PowerFeatureState> fastStartupTask =
                service.GetFastStartupStateAsync(CancellationToken.None);
            await Task.WhenAll(plansTask, hibernationTask, fastStartupTask);
            Plans.Clear();
            foreach (PowerPlanInfo plan in await plansTask)
            {
                Plans.Add(plan);
            }
            // Prefers the active plan, then the first plan, and is null for an empty list; for
            // plans A and B with B active, B is selected.
            SelectedPlan = Plans.FirstOrDefault(static item => item.IsActive)
                ?? Plans.FirstOrDefault();
            Hibernation = await hibernationTask;
            FastStartup = await fastStartupTask;
            hasLoaded = true;
            StatusText = string.Format(
                Localization["PowerPlansFoundFormat"], Plans.Count);
        }
        catch (Exception)
        {
            StatusText = Localization["AnalysisFailed"];
        }
        finally
        {
            // Clearing busy here also re-queries the feature toggle commands against the newly
            // loaded states.
            IsBusy = false;
        }
    }
    private async Task ActivatePlanAsync()
    {
        if (SelectedPlan is null)
        {
            return;
        }
        // SelectedPlan is read again when RunMutationAsync invokes the lambda, which happens
        // before any await in that method.
        await RunMutationAsync(
            () => service.SetActivePlanAsync(
                SelectedPlan.Id, CancellationToken.None));
    }
    private async Task ToggleHibernationAsync()
    {
        // The requested state is the inverse of the current one and also selects the confirmation
        // text; declining returns before IsBusy is touched, as in the other confirmed actions.
        bool enable = !Hibernation.IsEnabled;
        if (!confirmation.Confirm(
            Localization["ConfirmTitle"],
            Localization[enable
                ? "HibernationEnableConfirm"
                : "HibernationDisableConfirm"]))
        {
            return;
        }
        await RunMutationAsync(
            () => service.SetHibernationAsync(enable, CancellationToken.None));
    }
    private async Task ToggleFastStartupAsync()
    {
        bool enable = !FastStartup.IsEnabled;
        if (!confirmation.Confirm(
            Localization["ConfirmTitle"],
            Localization[enable
                ? "FastStartupEnableConfirm"
                : "FastStartupDisableConfirm"]))
        {
            return;
        }
        await RunMutationAsync(
            () => service.SetFastStartupAsync(enable, CancellationToken.None));
    }
    private async Task EnableUltimateAsync()
    {
        if (!confirmation.Confirm(
            Localization["ConfirmTitle"],
            Localization["UltimatePerformanceConfirm"]))
        {
            return;
        }
        await RunMutationAsync(
            () => service.EnsureUltimatePerformanceAsync(CancellationToken.None));
    }
    /// <summary>
    /// Runs one service mutation under IsBusy and reports its outcome; exceptions from the action
    /// are not caught here and leave through the finally block.
    /// </summary>
    private async Task RunMutationAsync(
        Func<Task<ServiceActionResult>> action)
    {
        IsBusy = true;
        try
        {
            ServiceActionResult result = await action();
            // An accepted result gives a success notification; otherwise a status code of
            // "cancelled" selects the cancellation text and anything else selects the failure
            // text, both at error level.
            notifications.Publish(
                Title,
                Localization[result.Accepted
                    ? "ActionCompleted"
                    : result.StatusCode == "cancelled"
                        ? "OperationCancelled"
                        : "ActionFailed"],
                result.Accepted
                    ? NotificationLevel.Success
                    : NotificationLevel.Error);
            if (result.Accepted)
            {
                // Busy must be cleared first, because RefreshAsync returns immediately while
                // IsBusy is true and the reload would otherwise be skipped.
                IsBusy = false;
                await RefreshAsync();
            }
        }
        finally
        {
            // Also reached after the refresh, where it sets the value the refresh already
            // restored.
            IsBusy = false;
        }
    }
    /// <summary>
    /// The battery flag selects both the service call and the warning text shown when the service
    /// returns no path.
    /// </summary>
    private async Task CreateReportAsync(bool battery)
    {
        IsBusy = true;
        try
        {
            string? path = battery
                ? await service.CreateBatteryReportAsync(CancellationToken.None)
                : await service.CreateEnergyReportAsync(CancellationToken.None);
            if (path is null)
            {
                notifications.Publish(
                    Title,
                    Localization[battery
                        ? "BatteryReportUnavailable"
                        : "EnergyReportFailed"],
                    NotificationLevel.Warning);
                return;
            }
            // UseShellExecute opens the returned path with the shell's associated program; the
            // Process handle, if one is returned, is disposed at once because nothing waits on it.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception)
        {
            // Failures from the service or from launching the path become a single error
            // notification.
            notifications.Publish(
                Title,
                Localization["ActionFailed"],
                NotificationLevel.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Consumes the monitor stream for the life of the view model; any exception ends the loop
    /// silently, and because liveMonitoringStarted stays true, ActivateAsync does not start the
    /// loop again.
    /// </summary>
    private async Task ObserveLiveMetricsAsync()
    {
        try
        {
            await foreach (IReadOnlyDictionary<string, double> metrics in hardwareMonitor.MonitorAsync(CancellationToken.None))
            {
                // Applies directly when already on the captured context or when none was captured;
                // otherwise it posts, so property notifications are raised on that context.
                if (uiContext is null || SynchronizationContext.Current == uiContext)
                {
                    ApplyLiveMetrics(metrics);
                }
                else
                {
                    uiContext.Post(_ => ApplyLiveMetrics(metrics), null);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void ApplyLiveMetrics(IReadOnlyDictionary<string, double> metrics)
    {
        // Each key is read independently, so a missing key clears only its own property to null.
        CpuUsage = ReadMetric(metrics, "cpu-used-percent");
        MemoryUsage = ReadMetric(metrics, "memory-used-percent");
        DiskUsage = ReadMetric(metrics, "system-drive-used-percent");
        NetworkReceiveBytesPerSecond = ReadMetric(metrics, "network-receive-bytes-per-second");
        NetworkSendBytesPerSecond = ReadMetric(metrics, "network-send-bytes-per-second");
        UptimeSeconds = ReadMetric(metrics, "uptime-seconds");
    }

    private static double? ReadMetric(IReadOnlyDictionary<string, double> metrics, string key)
    {
        // Absent, NaN, infinite or negative values all map to null, which the text properties show
        // as a dash.
        return metrics.TryGetValue(key, out double value) && double.IsFinite(value) && value >= 0d
            ? value
            : null;
    }

    private static string FormatPercentage(double? value)
    {
        // Clamps to 0..100 and rounds to a whole percent: 87.6 gives "88%" and 150 gives "100%".
        return value is null
            ? "—"
            : Math.Clamp(value.Value, 0d, 100d).ToString("0") + "%";
    }

    private static string FormatRate(double bytesPerSecond)
    {
        // Negative input is clamped to zero, and the long cast drops the fraction before
        // WindowsSystemInformationService formats the byte count.
        return WindowsSystemInformationService.FormatBytes((long)Math.Max(0d, bytesPerSecond)) + "/s";
    }

    private string FormatUptime(double seconds)
    {
        // Whole days come from TotalDays, then the hour and minute components are added; 93784
        // seconds gives 1, 2 and 3, and the leftover seconds are not shown.
        var span = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        return string.Format(Localization["UptimeFormat"], (int)span.TotalDays, span.Hours, span.Minutes);
    }
}
