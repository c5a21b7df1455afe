/*
 * Defines the status of an operation and the set of maintenance actions. Succeeded aliases
 * Completed, so the two compare equal, and Pending is the default value zero.
 */
namespace Zenrevio.Domain.Models;

public enum OperationStatus { Pending, Running, Completed, Cancelled, Failed, Skipped, Succeeded = Completed }
/// <summary>
/// Member order fixes each underlying value, so inserting a member shifts the numeric values of
/// every later one.
/// </summary>
public enum MaintenanceOperation { ComponentRepair, SystemFileVerify, DiskScan, StoreCacheReset, OpenWindowsUpdate, OpenTroubleshoot, OpenRecovery, OpenStorageSense, OpenTemporaryFiles, OpenCleanupRecommendations, NetworkFlushDns, NetworkResetWinsock, NetworkResetTcpIp, NetworkResetProxy, MemoryDiagnostic, OpenSystemProtection, OpenDriveOptimization, OpenStoreUpdates, CreateRestorePoint, IconCacheRebuild, ExplorerHistoryClear, ComponentCleanup, WindowsUpdateCacheClear, DeliveryOptimizationCacheClear, DriveOptimize, DnsCloudflare, DnsGoogle, DnsQuad9, DnsAutomatic }
