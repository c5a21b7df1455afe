/*
 * Immutable snapshot of a Windows service's state, start mode and management flags, with the
 * backup and running-dependent flags defaulting to false.
 */
namespace Zenrevio.Domain.Models;

public sealed record WindowsServiceInfo(
    string Name,
    string DisplayName,
    string State,
    string StartMode,
    string Description,
    bool IsProtected,
    bool CanManage,
    bool HasStartModeBackup = false,
    bool HasRunningDependents = false);
