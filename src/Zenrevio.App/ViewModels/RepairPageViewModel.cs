/*
 * Lists the maintenance operations that the maintenance service offers and runs one when asked.
 * Each operation enum value maps to a fixed string id, a localization title key, a description key
 * derived from that title key, and a status key. The id becomes the item id, and
 * PerformActionAsync maps it back through a static lookup table before confirming and executing.
 * Whether an item can act depends on the distribution policy and on whether the operation needs
 * administrator rights. Service results become the page's common action result, and two
 * restore-point failure codes get their own messages.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.App.ViewModels;

public sealed class RepairPageViewModel : ModulePageViewModel
{
    /// <summary>
    /// The table is built once from every enum value, keyed by OperationId, with case-insensitive
    /// lookup. A new enum value with no case in OperationId throws during type initialization, and
    /// two values sharing an id make ToDictionary throw, so every value needs a unique id.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MaintenanceOperation> Operations =
        Enum.GetValues<MaintenanceOperation>().ToDictionary(OperationId, operation => operation, StringComparer.OrdinalIgnoreCase);

    private readonly IMaintenanceService maintenance;
    private readonly IConfirmationService confirmation;

    public RepairPageViewModel(
        LocalizationService localization,
        NotificationCenter notifications,
        IMaintenanceService maintenance,
        IConfirmationService confirmation)
        : base(localization, notifications, "NavRepair", "RepairDescription", actionKey: "ActionRun")
    {
        this.maintenance = maintenance;
        this.confirmation = confirmation;
    }

    protected override async Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<MaintenanceOperation> operations = await maintenance.GetOperationsAsync(cancellationToken);
        // Only operations returned by the service are shown. CanAct is true for every operation
        // when the policy allows administrator actions, and otherwise only for operations that do
        // not require administrator rights.
        return operations.Select(operation => new ModuleItemViewModel(
            OperationId(operation),
            Text(OperationTitleKey(operation)),
            Text(OperationDescriptionKey(operation)),
            Text(OperationStatusKey(operation)),
            CanAct: DistributionPolicy.AllowsAdministratorActions || !RequiresAdministrator(operation))).ToArray();
    }

    protected override async Task<ServiceActionResult> PerformActionAsync(
        ModuleItemViewModel item,
        bool undo,
        CancellationToken cancellationToken)
    {
        // An unknown id is rejected before any dialog is shown.
        if (!Operations.TryGetValue(item.Id, out MaintenanceOperation operation))
        {
            return new ServiceActionResult(false, "invalid-operation");
        }

        // Confirmation comes before execution, so a declined dialog runs nothing.
        if (!confirmation.Confirm(Text("ConfirmTitle"), string.Format(Text("MaintenanceConfirm"), item.Title)))
        {
            return new ServiceActionResult(false, "cancelled");
        }

        MaintenanceResult result = await maintenance.ExecuteAsync(
            operation,
            new Progress<OperationProgress>(),
            cancellationToken);
        // The maintenance result is mapped onto the common result shape. The last two arguments
        // are 1 and 0 when the operation was accepted and 0 and 1 otherwise, so exactly one of
        // them is 1.
        return new ServiceActionResult(result.Accepted, result.StatusCode, result.RequiresRestart, result.Accepted ? 1 : 0, result.Accepted ? 0 : 1);
    }

    /// <summary>
    /// The same completion text is used whatever the result carries.
    /// </summary>
    protected override string CompletionMessage(ServiceActionResult result) => Text("MaintenanceCompleted");

    /// <summary>
    /// Only the two restore-point codes get specific text. Every other status code falls back to
    /// the base page's message.
    /// </summary>
    protected override string FailureMessage(ServiceActionResult result) => result.StatusCode switch
    {
        "restore-point-recent" => Text("RestorePointRecent"),
        "restore-point-failed" => Text("RestorePointFailed"),
        _ => base.FailureMessage(result)
    };

    /// <summary>
    /// These ids are both item ids and lookup keys, so renaming one changes the id that
    /// PerformActionAsync must receive back. Any value not listed throws.
    /// </summary>
    private static string OperationId(MaintenanceOperation operation) => operation switch
    {
        MaintenanceOperation.ComponentRepair => "component-repair",
        MaintenanceOperation.SystemFileVerify => "system-file-verify",
        MaintenanceOperation.DiskScan => "disk-scan",
        MaintenanceOperation.StoreCacheReset => "store-cache-reset",
        MaintenanceOperation.OpenWindowsUpdate => "windows-update",
        MaintenanceOperation.OpenTroubleshoot => "troubleshoot",
        MaintenanceOperation.OpenRecovery => "recovery",
        MaintenanceOperation.OpenStorageSense => "storage-sense",
        MaintenanceOperation.OpenTemporaryFiles => "temporary-files",
        MaintenanceOperation.OpenCleanupRecommendations => "cleanup-recommendations",
        MaintenanceOperation.NetworkFlushDns => "network-flush-dns",
        MaintenanceOperation.NetworkResetWinsock => "network-reset-winsock",
        MaintenanceOperation.NetworkResetTcpIp => "network-reset-tcpip",
        MaintenanceOperation.NetworkResetProxy => "network-reset-proxy",
        MaintenanceOperation.MemoryDiagnostic => "memory-diagnostic",
        MaintenanceOperation.OpenSystemProtection => "system-protection",
        MaintenanceOperation.OpenDriveOptimization => "drive-optimization",
        MaintenanceOperation.OpenStoreUpdates => "store-updates",
        MaintenanceOperation.CreateRestorePoint => "restore-point",
        MaintenanceOperation.IconCacheRebuild => "icon-cache",
        MaintenanceOperation.ExplorerHistoryClear => "explorer-history",
        MaintenanceOperation.ComponentCleanup => "component-cleanup",
        MaintenanceOperation.WindowsUpdateCacheClear => "windows-update-cache",
        MaintenanceOperation.DeliveryOptimizationCacheClear => "delivery-optimization-cache",
        MaintenanceOperation.DriveOptimize => "drive-optimize",
        MaintenanceOperation.DnsCloudflare => "dns-cloudflare",
        MaintenanceOperation.DnsGoogle => "dns-google",
        MaintenanceOperation.DnsQuad9 => "dns-quad9",
        MaintenanceOperation.DnsAutomatic => "dns-automatic",
        _ => throw new ArgumentOutOfRangeException(nameof(operation))
    };

    /// <summary>
    /// Each title key also serves as the stem for the description key built below.
    /// </summary>
    private static string OperationTitleKey(MaintenanceOperation operation) => operation switch
    {
        MaintenanceOperation.ComponentRepair => "RepairComponentStore",
        MaintenanceOperation.SystemFileVerify => "RepairSystemFilesVerify",
        MaintenanceOperation.DiskScan => "RepairDiskScan",
        MaintenanceOperation.StoreCacheReset => "RepairStoreCache",
        MaintenanceOperation.OpenWindowsUpdate => "RepairWindowsUpdate",
        MaintenanceOperation.OpenTroubleshoot => "RepairTroubleshoot",
        MaintenanceOperation.OpenRecovery => "RepairRecovery",
        MaintenanceOperation.OpenStorageSense => "RepairStorageSense",
        MaintenanceOperation.OpenTemporaryFiles => "RepairTemporaryFiles",
        MaintenanceOperation.OpenCleanupRecommendations => "RepairCleanupRecommendations",
        MaintenanceOperation.NetworkFlushDns => "RepairNetworkFlushDns",
        MaintenanceOperation.NetworkResetWinsock => "RepairNetworkResetWinsock",
        MaintenanceOperation.NetworkResetTcpIp => "RepairNetworkResetTcpIp",
        MaintenanceOperation.NetworkResetProxy => "RepairNetworkResetProxy",
        MaintenanceOperation.MemoryDiagnostic => "RepairMemoryDiagnostic",
        MaintenanceOperation.OpenSystemProtection => "RepairSystemProtection",
        MaintenanceOperation.OpenDriveOptimization => "RepairDriveOptimization",
        MaintenanceOperation.OpenStoreUpdates => "RepairStoreUpdates",
        MaintenanceOperation.CreateRestorePoint => "RepairRestorePoint",
        MaintenanceOperation.IconCacheRebuild => "RepairIconCache",
        MaintenanceOperation.ExplorerHistoryClear => "RepairExplorerHistory",
        MaintenanceOperation.ComponentCleanup => "RepairComponentCleanup",
        MaintenanceOperation.WindowsUpdateCacheClear => "RepairWindowsUpdateCache",
        MaintenanceOperation.DeliveryOptimizationCacheClear => "RepairDeliveryOptimizationCache",
        MaintenanceOperation.DriveOptimize => "RepairDriveOptimize",
        MaintenanceOperation.DnsCloudflare => "RepairDnsCloudflare",
        MaintenanceOperation.DnsGoogle => "RepairDnsGoogle",
        MaintenanceOperation.DnsQuad9 => "RepairDnsQuad9",
        MaintenanceOperation.DnsAutomatic => "RepairDnsAutomatic",
        _ => throw new ArgumentOutOfRangeException(nameof(operation))
    };

    /// <summary>
    /// The description key is the title key plus "Description", so DiskScan maps to
    /// "RepairDiskScanDescription".
    /// </summary>
    private static string OperationDescriptionKey(MaintenanceOperation operation) => OperationTitleKey(operation) + "Description";
    /// <summary>
    /// The `is` pattern binds tighter than `||`, which binds tighter than `?:`. An operation in the
    /// administrator list, or one that IsFullVersionOnly reports, gets
    /// "StatusRequiresAdministrator". Otherwise the three cache or history operations get
    /// "StatusSafe" and the rest get "StatusOpensWindows". For example, DnsGoogle is in neither
    /// list, so unless IsFullVersionOnly reports it, it shows "StatusOpensWindows".
    /// </summary>
    private static string OperationStatusKey(MaintenanceOperation operation) => operation is MaintenanceOperation.ComponentRepair or MaintenanceOperation.SystemFileVerify
        or MaintenanceOperation.DiskScan or MaintenanceOperation.NetworkFlushDns or MaintenanceOperation.NetworkResetWinsock
        or MaintenanceOperation.NetworkResetTcpIp or MaintenanceOperation.NetworkResetProxy or MaintenanceOperation.CreateRestorePoint
        || Infrastructure.Windows.Services.WindowsMaintenanceService.IsFullVersionOnly(operation) ? "StatusRequiresAdministrator" :
        operation is MaintenanceOperation.StoreCacheReset or MaintenanceOperation.IconCacheRebuild
            or MaintenanceOperation.ExplorerHistoryClear ? "StatusSafe" : "StatusOpensWindows";

    /// <summary>
    /// This repeats the first branch of OperationStatusKey. If the two are edited apart, the status
    /// text and the CanAct flag for an item would disagree.
    /// </summary>
    private static bool RequiresAdministrator(MaintenanceOperation operation) => operation is MaintenanceOperation.ComponentRepair or MaintenanceOperation.SystemFileVerify
        or MaintenanceOperation.DiskScan or MaintenanceOperation.NetworkFlushDns or MaintenanceOperation.NetworkResetWinsock
        or MaintenanceOperation.NetworkResetTcpIp or MaintenanceOperation.NetworkResetProxy or MaintenanceOperation.CreateRestorePoint
        || Infrastructure.Windows.Services.WindowsMaintenanceService.IsFullVersionOnly(operation);
}
