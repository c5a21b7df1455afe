/*
 * Drives the drivers page: it scans installed drivers, enriches them with catalog matches and
 * Windows Update discovery results, and exposes backup, restore, vendor-updater, catalog and
 * firmware-support commands. LoadItemsAsync is the hub: it gathers driver, system-information,
 * firmware, catalog, update and history data, updates the fields that the bound properties read,
 * raises change notifications, and returns update rows followed by device rows.
 * PerformGlobalActionAsync asks for confirmation, installs driver updates, records the outcome in
 * the optional history store and shows it through SetLastResult. Optional services that are not
 * supplied are replaced by private no-op implementations that report unavailable or empty results,
 * while discovery, history and power tools stay null and hide their features.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Zenrevio.Application.Contracts;
using Microsoft.Win32;

namespace Zenrevio.App.ViewModels;

public sealed class DriversPageViewModel : ModulePageViewModel
{
    private readonly IDriverService service;
    private readonly Services.IConfirmationService confirmation;
    /// <summary>
    /// Null hides and disables the backup and restore actions; see CanUsePowerTools.
    /// </summary>
    private readonly IPowerToolsService? powerTools;
    private AsyncRelayCommand? backupDriversCommand;
    private AsyncRelayCommand? restoreDriversCommand;
    private readonly INvidiaDriverUpdateService nvidiaUpdateService;
    private readonly IAmdDriverUpdateService amdUpdateService;
    private readonly ISystemInformationService informationService;
    private readonly IDriverCatalogService catalogService;
    /// <summary>
    /// Null means no Windows Update discovery: the update summary is hidden and the firmware text
    /// reports the scan as unavailable.
    /// </summary>
    private readonly IDriverUpdateDiscoveryService? discoveryService;
    /// <summary>
    /// Null disables both recording install results and showing the last result.
    /// </summary>
    private readonly Services.DriverUpdateHistoryStore? historyStore;
    private AsyncRelayCommand? nvidiaUpdateCommand;
    private AsyncRelayCommand? amdUpdateCommand;
    /// <summary>
    /// Set in LoadItemsAsync from the driver list; gates the NVIDIA action's visibility and its
    /// CanExecute.
    /// </summary>
    private bool hasNvidiaHardware;
    private bool hasAmdHardware;
    /// <summary>
    /// Model text handed to the vendor updater; may stay null when neither system information nor
    /// driver names yield one.
    /// </summary>
    private string? nvidiaGraphicsModel;
    private string? amdGraphicsModel;
    private AsyncRelayCommand? catalogRefreshCommand;
    private AsyncRelayCommand? openOfficialSourceCommand;
    private string catalogStatusText;
    private bool showMissingDriversOnly;
    private string driverUpdateSummaryText;
    private string driverLastResultText;
    /// <summary>
    /// Starts as a "-" placeholder with no support URI, so the support action stays hidden until
    /// the first load resolves real data.
    /// </summary>
    private Infrastructure.Windows.Services.FirmwareSupportInfo firmwareSupport;
    /// <summary>
    /// Null means the discovery scan failed or has not finished; a number counts the firmware
    /// offers found.
    /// </summary>
    private int? availableFirmwareUpdates;
    private AsyncRelayCommand? openFirmwareSupportCommand;

    /// <summary>
    /// Only the driver service and confirmation service are required; the NVIDIA, AMD,
    /// system-information and catalog services fall back to the private no-op classes at the end of
    /// the class.
    /// </summary>
    public DriversPageViewModel(Services.LocalizationService localization, Services.NotificationCenter notifications,
        IDriverService service, Services.IConfirmationService confirmation,
        INvidiaDriverUpdateService? nvidiaUpdate = null,
        IAmdDriverUpdateService? amdUpdate = null,
        ISystemInformationService? information = null,
        IDriverCatalogService? catalog = null,
        IDriverUpdateDiscoveryService? discovery = null,
        Services.DriverUpdateHistoryStore? history = null,
        IPowerToolsService? powerTools = null)
        : base(localization, notifications, "NavDrivers", "DriversDescription", "ActionInstallDriverUpdates", null, true, true)
    {
        this.service = service;
        this.confirmation = confirmation;
        this.powerTools = powerTools;
        nvidiaUpdateService = nvidiaUpdate ?? new EmptyNvidiaDriverUpdateService();
        amdUpdateService = amdUpdate ?? new EmptyAmdDriverUpdateService();
        informationService = information ?? new EmptySystemInformationService();
        catalogService = catalog ?? new EmptyDriverCatalogService();
        discoveryService = discovery;
        historyStore = history;
        catalogStatusText = string.Empty;
        driverUpdateSummaryText = string.Empty;
        driverLastResultText = string.Empty;
        firmwareSupport = new Infrastructure.Windows.Services.FirmwareSupportInfo("-", "-", "-", null, "-");
    }

    /// <summary>
    /// Backups are written here in timestamped subfolders, and the restore dialog starts here when
    /// the folder exists.
    /// </summary>
    private static string DriverBackupRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Zenrevio", "DriverBackup");

    /// <summary>
    /// Both conditions must hold; backup and restore are visible and executable only when they do.
    /// </summary>
    private bool CanUsePowerTools => powerTools is not null && Domain.Policies.DistributionPolicy.AllowsAdministratorActions;

    public override Visibility QuinaryActionVisibility => CanUsePowerTools ? Visibility.Visible : Visibility.Collapsed;
    public override string QuinaryActionLabel => Text("ActionBackupDrivers");
    /// <summary>
    /// The command is created once on first access via ??=; its CanExecute re-checks busy state and
    /// power-tools availability each time.
    /// </summary>
    public override ICommand? QuinaryActionCommand => backupDriversCommand ??= new AsyncRelayCommand(_ => BackupDriversAsync(),
        _ => !IsBusy && CanUsePowerTools);
    /// <summary>
    /// Restore shares backup's visibility, so the two buttons always appear together.
    /// </summary>
    public override Visibility SenaryActionVisibility => QuinaryActionVisibility;
    public override string SenaryActionLabel => Text("ActionRestoreDrivers");
    public override ICommand? SenaryActionCommand => restoreDriversCommand ??= new AsyncRelayCommand(_ => RestoreDriversAsync(),
        _ => !IsBusy && CanUsePowerTools);

    private async Task BackupDriversAsync()
    {
        // The folder is named from local time to the minute, so a backup at 9:05 ends in "_0905",
        // and two backups in the same minute use the same folder.
        var target = Path.Combine(DriverBackupRoot, DateTime.Now.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture));
        // The null-forgiving operator relies on the command being executable only when
        // CanUsePowerTools holds.
        await ExecuteAuxiliaryActionAsync(token => powerTools!.BackupDriversAsync(target, token), "DriversBackedUp");
        // The folder opens in the shell only when the backup produced entries; a failure to open
        // is swallowed, because the backup itself is already done.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }

    private async Task RestoreDriversAsync()
    {
        var dialog = new OpenFolderDialog { Title = Text("ActionRestoreDrivers"), InitialDirectory = Directory.Exists(DriverBackupRoot) ? DriverBackupRoot : null };
        // Cancelling the dialog returns without running any restore.
        if (dialog.ShowDialog() != true) return;
        await ExecuteAuxiliaryActionAsync(token => powerTools!.RestoreDriversAsync(dialog.FolderName, token), "DriversRestored");
    }

    protected override bool RefreshAfterFailedAction => true;
    public override string RefreshLabel => Text("ScanDriverUpdates");
    /// <summary>
    /// Shown only when a discovery service was supplied, even before the first scan fills the text.
    /// </summary>
    public override Visibility DriverUpdateSummaryVisibility => discoveryService is null ? Visibility.Collapsed : Visibility.Visible;
    public override string DriverUpdateSummaryText => driverUpdateSummaryText;
    /// <summary>
    /// Hidden until SetLastResult has produced non-empty text, which needs a history store.
    /// </summary>
    public override Visibility DriverLastResultVisibility =>
        historyStore is not null && driverLastResultText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public override string DriverLastResultText => driverLastResultText;
    public override Visibility FirmwarePanelVisibility => Visibility.Visible;
    public override Visibility FirmwareSupportActionVisibility =>
        firmwareSupport.OfficialSupportUri is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Model, BIOS and board revision fill the localized format; before the first load all three
    /// show "-".
    /// </summary>
    public override string FirmwareSummaryText => string.Format(
        Text("FirmwareSummaryFormat"), firmwareSupport.Model, firmwareSupport.Bios, firmwareSupport.BoardRevision);
    public override string FirmwareWindowsUpdateText
    {
        get
        {
            // Without a discovery service, firmware offers cannot be counted, so this check comes
            // before the count.
            if (discoveryService is null) return Text("FirmwareScanUnavailable");
            // Null reads as a failed scan, zero as no offer, and any positive count fills the
            // found format; for example, 2 gives the format with 2.
            return availableFirmwareUpdates switch
            {
                null => Text("FirmwareScanFailed"),
                0 => Text("FirmwareNoWindowsUpdateOffer"),
                _ => string.Format(Text("FirmwareUpdatesFoundFormat"), availableFirmwareUpdates)
            };
        }
    }
    /// <summary>
    /// Executable only while idle and when the resolved firmware info carries a support URI.
    /// </summary>
    public override ICommand? OpenFirmwareSupportCommand => openFirmwareSupportCommand ??= new AsyncRelayCommand(
        _ => OpenFirmwareSupportAsync(), _ => !IsBusy && firmwareSupport.OfficialSupportUri is not null);
    public override Visibility DriverFilterVisibility => Visibility.Visible;
    public override bool ShowMissingDriversOnly
    {
        get => showMissingDriversOnly;
        set
        {
            // Reloads only when the value actually changed and no operation is running;
            // ReloadAsync is started without awaiting, so the setter returns at once. While busy,
            // the new value is stored but the list is not rebuilt until the next load.
            if (SetProperty(ref showMissingDriversOnly, value) && !IsBusy) ReloadAsync();
        }
    }

    public override Visibility ItemActionVisibility => Visibility.Collapsed;
    public override Visibility ItemUndoVisibility => Visibility.Collapsed;
    public override Visibility SecondaryActionVisibility => hasNvidiaHardware ? Visibility.Visible : Visibility.Collapsed;
    public override string SecondaryActionLabel => Text("ActionNvidiaUpdate");
    /// <summary>
    /// The model may be null, in which case the service receives null.
    /// </summary>
    public override ICommand? SecondaryActionCommand => nvidiaUpdateCommand ??= new AsyncRelayCommand(
        _ => ExecuteAuxiliaryActionAsync(token => nvidiaUpdateService.OpenOfficialUpdaterAsync(nvidiaGraphicsModel, token), "NvidiaUpdaterOpened"),
        _ => !IsBusy && hasNvidiaHardware);
    public override Visibility TertiaryActionVisibility => hasAmdHardware ? Visibility.Visible : Visibility.Collapsed;
    public override string TertiaryActionLabel => Text("ActionAmdUpdate");
    public override ICommand? TertiaryActionCommand => amdUpdateCommand ??= new AsyncRelayCommand(
        _ => ExecuteAuxiliaryActionAsync(token => amdUpdateService.OpenOfficialUpdaterAsync(amdGraphicsModel, token), "AmdUpdaterOpened"),
        _ => !IsBusy && hasAmdHardware);
    public override Visibility QuaternaryActionVisibility => Visibility.Visible;
    public override string QuaternaryActionLabel => Text("ActionUpdateDriverCatalog");
    public override ICommand? QuaternaryActionCommand => catalogRefreshCommand ??= new AsyncRelayCommand(
        _ => RefreshCatalogAsync(), _ => !IsBusy);
    public override Visibility CatalogStatusVisibility => Visibility.Visible;
    public override string CatalogStatusText => catalogStatusText;
    /// <summary>
    /// The parameter is the clicked row; only rows with a resolved official source can execute.
    /// </summary>
    public override ICommand? OpenOfficialDriverSourceCommand => openOfficialSourceCommand ??= new AsyncRelayCommand(
        item => OpenOfficialDriverSourceAsync(item as ModuleItemViewModel),
        item => item is ModuleItemViewModel module && module.OfficialDriverSource is not null);

    protected override async Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(CancellationToken cancellationToken)
    {
        // Scan failures are not caught here and end the load.
        var drivers = await service.ScanAsync(cancellationToken);
        IReadOnlyDictionary<string, string> information;
        // System-information failures other than cancellation fall back to an empty dictionary, so
        // firmware and graphics resolution still run.
        try { information = await informationService.GetAsync(cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException) { information = new Dictionary<string, string>(); }
        firmwareSupport = Infrastructure.Windows.Services.FirmwareSupportPolicy.Resolve(information);
        OnPropertyChanged(nameof(FirmwareSummaryText));
        OnPropertyChanged(nameof(FirmwareSupportActionVisibility));
        // The null check covers the case where the command has not been created yet.
        openFirmwareSupportCommand?.NotifyCanExecuteChanged();
        // graphics stays null when the dictionary has no "graphics" key.
        information.TryGetValue("graphics", out var graphics);
        // Prefers the model from system information; otherwise takes the first driver name
        // containing "NVIDIA", ignoring case.
        nvidiaGraphicsModel = Infrastructure.Windows.Services.VendorDriverSearchPolicy.SelectGraphicsModel(graphics, "NVIDIA")
            ?? drivers.Select(driver => driver.Name).FirstOrDefault(name => name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
        // The AMD fallback searches driver names for "Radeon", not "AMD".
        amdGraphicsModel = Infrastructure.Windows.Services.VendorDriverSearchPolicy.SelectGraphicsModel(graphics, "AMD")
            ?? drivers.Select(driver => driver.Name).FirstOrDefault(name =>
                name.Contains("Radeon", StringComparison.OrdinalIgnoreCase));
        // The hardware flags come only from the driver list, so an action can appear even when no
        // model was found.
        hasNvidiaHardware = drivers.Any(Infrastructure.Windows.Services.NvidiaDriverUpdatePolicy.IsNvidiaDriver);
        hasAmdHardware = drivers.Any(Infrastructure.Windows.Services.AmdDriverUpdatePolicy.IsAmdDriver);
        // Catalog refresh failures are ignored so scanning can continue offline.
        try { await catalogService.RefreshAsync(false, cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
        // Status is read after the refresh attempt, so it reflects a refresh that succeeded.
        var catalogStatus = await catalogService.GetStatusAsync(cancellationToken);
        // Matching runs only for a Ready catalog; otherwise an empty case-insensitive dictionary
        // keeps the lookups below working.
        var catalogMatches = catalogStatus.State == Domain.Models.DriverCatalogState.Ready
            ? await catalogService.MatchAsync(drivers, cancellationToken)
            : new Dictionary<string, Domain.Models.DriverCatalogMatch>(StringComparer.OrdinalIgnoreCase);
        catalogStatusText = FormatCatalogStatus(catalogStatus);
        OnPropertyChanged(nameof(CatalogStatusText));
        OnPropertyChanged(nameof(SecondaryActionVisibility));
        OnPropertyChanged(nameof(TertiaryActionVisibility));
        // Stays empty when there is no discovery service or when its scan fails.
        IReadOnlyList<Domain.Models.DriverUpdateInfo> availableUpdates = Array.Empty<Domain.Models.DriverUpdateInfo>();
        if (discoveryService is not null)
        {
            // Reset before scanning so that a failure leaves null and the firmware text reports
            // it.
            availableFirmwareUpdates = null;
            try
            {
                availableUpdates = await discoveryService.ScanAvailableAsync(cancellationToken);
                // Firmware offers are counted apart and left out of the driver summary: 5 offers
                // with 2 firmware show 3 driver updates.
                availableFirmwareUpdates = availableUpdates.Count(update =>
                    Infrastructure.Windows.Services.FirmwareUpdatePolicy.IsFirmware(update.HardwareId, update.DriverClass));
                driverUpdateSummaryText = string.Format(Text("DriverUpdatesFoundFormat"),
                    availableUpdates.Count - availableFirmwareUpdates);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                availableFirmwareUpdates = null;
                driverUpdateSummaryText = Text("DriverScanFailed");
            }
            OnPropertyChanged(nameof(DriverUpdateSummaryText));
            OnPropertyChanged(nameof(FirmwareWindowsUpdateText));
        }
        if (historyStore is not null)
        {
            // Only the first entry GetRecentAsync returns is shown; with no entries, the previous
            // text is kept.
            var recent = (await historyStore.GetRecentAsync(cancellationToken)).FirstOrDefault();
            if (recent is not null) SetLastResult(recent);
        }
        // The missing-only filter drops all Windows Update rows, and firmware offers never become
        // rows.
        var updateItems = showMissingDriversOnly
            ? Array.Empty<ModuleItemViewModel>()
            : availableUpdates.Where(update =>
                    !Infrastructure.Windows.Services.FirmwareUpdatePolicy.IsFirmware(
                        update.HardwareId, update.DriverClass))
                .Select(update => new ModuleItemViewModel(
                    "wu:" + update.UpdateId,
                    update.Title,
                    string.IsNullOrWhiteSpace(update.Version) ? update.HardwareId : update.Version + " · " + update.HardwareId,
                    Text(update.RequiresLicense ? "DriverLicenseRequired" : "DriverUpdateAvailable"))).ToArray();
        // Missing drivers sort first, then by name in current-culture order ignoring case.
        var deviceItems = drivers
            .Where(item => !showMissingDriversOnly || item.IsMissing)
            .OrderByDescending(item => item.IsMissing).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(item =>
            {
                // A source link is kept only when a catalog match exists and its URI passes the
                // official-source check.
                Uri? source = catalogMatches.TryGetValue(item.DeviceId, out var match)
                    && Infrastructure.Windows.Services.DriverCatalogBuildPolicy.IsOfficialSource(match.Package.OfficialUri)
                    ? match.Package.OfficialUri
                    : null;
                return new ModuleItemViewModel(
                    item.DeviceId,
                    item.Name,
                    FormatDriverDetailWithCatalog(item, catalogMatches),
                    Text(item.IsMissing ? "StatusMissingDriver" : "StatusHardware"),
                    IsMissingDriver: item.IsMissing, OfficialDriverSource: source);
            });
        // Update rows come before device rows.
        return updateItems.Concat(deviceItems).ToArray();
    }

    private Task OpenOfficialDriverSourceAsync(ModuleItemViewModel? item)
    {
        var source = item?.OfficialDriverSource;
        // The source is checked again here because the command parameter can be any row.
        if (source is null || !Infrastructure.Windows.Services.DriverCatalogBuildPolicy.IsOfficialSource(source))
            return Task.CompletedTask;
        return ExecuteAuxiliaryActionAsync(_ =>
        {
            // The shell gives no process when a running browser takes the address; a failed open throws.
            Process.Start(new ProcessStartInfo(source.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            // A successful result is reported once the shell start has not thrown.
            return Task.FromResult(new Domain.Models.ServiceActionResult(true, "official-source-opened", false, 0, 0));
        }, "DriverOfficialSourceOpened");
    }

    private Task OpenFirmwareSupportAsync()
    {
        var source = firmwareSupport.OfficialSupportUri;
        if (source is null) return Task.CompletedTask;
        return ExecuteAuxiliaryActionAsync(_ =>
        {
            // The shell gives no process when a running browser takes the address; a failed open throws.
            Process.Start(new ProcessStartInfo(source.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            return Task.FromResult(new Domain.Models.ServiceActionResult(true, "official-source-opened", false, 0, 0));
        }, "FirmwareSupportOpened");
    }

    protected override async Task<Domain.Models.ServiceActionResult> PerformGlobalActionAsync(CancellationToken cancellationToken)
    {
        // A declined confirmation returns a not-accepted "cancelled" result, and nothing is
        // installed or recorded.
        if (!confirmation.Confirm(Text("ConfirmTitle"), Text("DriverUpdateConfirm"))) return new Domain.Models.ServiceActionResult(false, "cancelled", false, 0, 0);
        // Passes an empty id array and a Progress with no handler attached, so progress reports
        // are not shown.
        var result = await service.InstallAsync(Array.Empty<string>(), new Progress<Domain.Models.OperationProgress>(), cancellationToken);
        if (historyStore is not null)
        {
            // Stored in UTC; SetLastResult converts it to local time for display.
            var entry = new Services.DriverUpdateHistoryEntry(
                DateTimeOffset.UtcNow, result.StatusCode, result.SucceededCount, result.FailedCount, result.RequiresRestart);
            try
            {
                await historyStore.RecordAsync(entry, cancellationToken);
                SetLastResult(entry);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return result;
    }

    private void SetLastResult(Services.DriverUpdateHistoryEntry entry)
    {
        // Only these two status codes count as completed; any other code shows through
        // FailureMessage.
        var completed = entry.StatusCode is "no-driver-updates" or "driver-updates-installed";
        var result = new Domain.Models.ServiceActionResult(
            completed, entry.StatusCode, entry.RequiresRestart, entry.SucceededCount, entry.FailedCount);
        var message = result.Accepted ? CompletionMessage(result) : FailureMessage(result);
        // The local completion time and the message fill the localized format.
        driverLastResultText = string.Format(Text("DriverLastResultFormat"),
            entry.CompletedUtc.ToLocalTime(), message);
        OnPropertyChanged(nameof(DriverLastResultText));
        OnPropertyChanged(nameof(DriverLastResultVisibility));
    }

    /// <summary>
    /// Unknown codes defer to the base message.
    /// </summary>
    protected override string CompletionMessage(Domain.Models.ServiceActionResult result)
        => result.StatusCode switch
        {
            "no-driver-updates" => Text("DriverNoUpdates"),
            "driver-updates-installed" => result.RequiresRestart ? Text("DriverUpdatesInstalledRestart") : Text("DriverUpdatesInstalled"),
            _ => base.CompletionMessage(result)
        };

    /// <summary>
    /// Each known status code maps to its own resource key; any unknown code gets the generic
    /// update-failed text.
    /// </summary>
    protected override string FailureMessage(Domain.Models.ServiceActionResult result)
        => Text(result.StatusCode switch
        {
            "windows-update-agent-unavailable" => "DriverWindowsUpdateUnavailable",
            "driver-search-failed" => "DriverSearchFailed",
            "driver-download-failed" => "DriverDownloadFailed",
            "driver-update-timeout" => "DriverUpdateTimeout",
            "driver-update-start-failed" => "DriverElevationFailed",
            "driver-license-required" => "DriverLicenseRequiredExplanation",
            _ => "DriverUpdateFailed"
        });

    /// <summary>
    /// Blank values count as absent: provider " Intel " with version "1.2" gives the
    /// provider-version format, a provider alone gives "Intel", a version alone gives "1.2", and
    /// neither gives the loaded-driver text.
    /// </summary>
    private string FormatDriverDetail(Domain.Models.DriverInfo item)
    {
        var provider = string.IsNullOrWhiteSpace(item.Provider) ? null : item.Provider.Trim();
        var version = string.IsNullOrWhiteSpace(item.CurrentVersion) ? null : item.CurrentVersion.Trim();
        return provider is null
            ? version ?? Text("DriverLoadedDescription")
            : version is null ? provider : string.Format(Text("DriverProviderVersionFormat"), provider, version);
    }

    private string FormatDriverDetailWithCatalog(Domain.Models.DriverInfo item,
        IReadOnlyDictionary<string, Domain.Models.DriverCatalogMatch> matches)
    {
        // Missing drivers show their device id instead of provider and version.
        var detail = item.IsMissing
            ? string.Format(Text("DriverMissingDescription"), item.DeviceId)
            : FormatDriverDetail(item);
        // Without a catalog match, the plain detail is returned.
        if (!matches.TryGetValue(item.DeviceId, out var match)) return detail;
        var origin = Text(match.Package.SourceKind == Domain.Models.DriverCatalogSourceKind.OfficialSupportPage
            ? "DriverCatalogOfficialSupport"
            : "DriverCatalogVerifiedPackage");
        return detail + " · " + string.Format(Text("DriverCatalogMatchFormat"),
            match.Package.Manufacturer, origin);
    }

    /// <summary>
    /// Any state other than Ready, Offline or Invalid shows the missing-catalog text.
    /// </summary>
    private string FormatCatalogStatus(Domain.Models.DriverCatalogStatus status) => status.State switch
    {
        Domain.Models.DriverCatalogState.Ready => string.Format(Text("CatalogReadyFormat"),
            status.CatalogVersion, status.EntryCount),
        Domain.Models.DriverCatalogState.Offline => Text("CatalogOffline"),
        Domain.Models.DriverCatalogState.Invalid => Text("CatalogInvalid"),
        _ => Text("CatalogMissing")
    };

    /// <summary>
    /// Forces a catalog refresh, then reloads so the status text, matches and source links follow
    /// the new catalog.
    /// </summary>
    private async Task RefreshCatalogAsync()
    {
        await ExecuteAuxiliaryActionAsync(token => catalogService.RefreshAsync(true, token), "CatalogUpdated");
        await ReloadAsync();
    }

    /// <summary>
    /// Returns a not-accepted "nvidia-updater-unavailable" result without opening anything.
    /// </summary>
    private sealed class EmptyNvidiaDriverUpdateService : INvidiaDriverUpdateService
    {
        public Task<Domain.Models.ServiceActionResult> OpenOfficialUpdaterAsync(string? graphicsModel, CancellationToken cancellationToken)
            => Task.FromResult(new Domain.Models.ServiceActionResult(false, "nvidia-updater-unavailable", false, 0, 0));
    }

    /// <summary>
    /// Returns a not-accepted "amd-updater-unavailable" result without opening anything.
    /// </summary>
    private sealed class EmptyAmdDriverUpdateService : IAmdDriverUpdateService
    {
        public Task<Domain.Models.ServiceActionResult> OpenOfficialUpdaterAsync(string? graphicsModel, CancellationToken cancellationToken)
            => Task.FromResult(new Domain.Models.ServiceActionResult(false, "amd-updater-unavailable", false, 0, 0));
    }

    /// <summary>
    /// Returns an empty dictionary, so firmware resolves from no data and no graphics model is
    /// found.
    /// </summary>
    private sealed class EmptySystemInformationService : ISystemInformationService
    {
        public Task<IReadOnlyDictionary<string, string>> GetAsync(CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());
    }

    /// <summary>
    /// Reports a Missing catalog, so LoadItemsAsync never calls MatchAsync, and a refresh is never
    /// accepted.
    /// </summary>
    private sealed class EmptyDriverCatalogService : IDriverCatalogService
    {
        public Task<Domain.Models.DriverCatalogStatus> GetStatusAsync(CancellationToken cancellationToken)
            => Task.FromResult(new Domain.Models.DriverCatalogStatus(Domain.Models.DriverCatalogState.Missing, null, 0, null, null));
        public Task<Domain.Models.ServiceActionResult> RefreshAsync(bool force, CancellationToken cancellationToken)
            => Task.FromResult(new Domain.Models.ServiceActionResult(false, "catalog-unavailable", false, 0, 0));
        public Task<IReadOnlyDictionary<string, Domain.Models.DriverCatalogMatch>> MatchAsync(
            IReadOnlyList<Domain.Models.DriverInfo> drivers, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyDictionary<string, Domain.Models.DriverCatalogMatch>>(
                new Dictionary<string, Domain.Models.DriverCatalogMatch>());
    }
}
