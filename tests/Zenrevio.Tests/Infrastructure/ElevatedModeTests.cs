/*
 * Tests the guards in front of the elevated command-line modes for maintenance, service management
 * and driver installs. It also tests the maintenance command allowlist and how a driver-install
 * result is packed into a process exit code and read back. Each privileged mode is accepted only
 * when its flag comes first, its arguments pass validation, Windows is supported and the process
 * is an administrator.
 */
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.Infrastructure;

public sealed class ElevatedModeTests
{
    private const string DeviceId = @"PCI\VEN_8086&DEV_A780&SUBSYS_0B1A1028&REV_04\3&11583659&0&10";

    /// <summary>
    /// Any mode other than "maintenance" or "service" is checked by the driver update client.
    /// </summary>
    private static bool IsAllowed(string mode, string[] args, bool supported, bool administrator) => mode switch
    {
        "maintenance" => WindowsMaintenanceService.IsPrivilegedInvocationAllowed(args, supported, administrator),
        "service" => WindowsServiceManagementService.IsPrivilegedInvocationAllowed(args, supported, administrator),
        _ => WindowsDriverUpdateClient.IsPrivilegedInvocationAllowed(args, supported, administrator)
    };

    /// <summary>
    /// Rows that are refused show the rules. The flag must come first. Maintenance needs exactly
    /// one elevated operation name, so OpenRecovery, the numeric "0" and an extra argument are
    /// refused. Service management accepts stop but not delete, and refuses a quoted name. Driver
    /// installs take only device instance ids, not another flag or a file path.
    /// </summary>
    [Theory]
    [InlineData("maintenance", "--maintenance|ComponentRepair", true)]
    [InlineData("maintenance", "--maintenance|CreateRestorePoint", true)]
    [InlineData("maintenance", "ComponentRepair|--maintenance", false)]
    [InlineData("maintenance", "--maintenance|OpenRecovery", false)]
    [InlineData("maintenance", "--maintenance|0", false)]
    [InlineData("maintenance", "--maintenance|DiskScan|extra", false)]
    [InlineData("service", "--manage-service|DiagTrack|stop", true)]
    [InlineData("service", "--manage-service|DiagTrack|delete", false)]
    [InlineData("service", "--manage-service|Diag'Track|stop", false)]
    [InlineData("service", "--background|--manage-service|DiagTrack", false)]
    [InlineData("driver", "--install-driver-updates", true)]
    [InlineData("driver", "--install-driver-updates|" + DeviceId + @"|USB\VID_046D&PID_C52B\5&1A2B3C4D&0&2", true)]
    [InlineData("driver", "--background|--install-driver-updates", false)]
    [InlineData("driver", "--install-driver-updates|--maintenance", false)]
    [InlineData("driver", "--install-driver-updates|C:\\Windows\\evil.inf", false)]
    public void AnElevatedModeNeedsItsFlagFirstValidArgumentsSupportedWindowsAndAnAdministrator(string mode, string line, bool allowed)
    {
        // Arguments are joined with '|' because device ids contain backslashes and ampersands.
        var args = line.Split('|');

        // Every row must fail once either Windows support or administrator rights is missing.
        Assert.Equal(allowed, IsAllowed(mode, args, supported: true, administrator: true));
        Assert.False(IsAllowed(mode, args, supported: false, administrator: true));
        Assert.False(IsAllowed(mode, args, supported: true, administrator: false));
    }

    [Fact]
    public void EveryElevatedMaintenanceOperationHasAnAllowlistedSystemCommand()
    {
        // Sixteen operations are full-version only. Each except CreateRestorePoint must resolve to
        // an .exe for the given Windows folder, even a non-C: one.
        var elevated = Enum.GetValues<MaintenanceOperation>().Where(WindowsMaintenanceService.IsFullVersionOnly).ToArray();

        Assert.Equal(16, elevated.Length);
        Assert.All(elevated.Where(operation => operation != MaintenanceOperation.CreateRestorePoint), operation =>
        {
            Assert.True(MaintenanceCommandPolicy.TryResolve(operation, @"D:\Windows", out var command), operation.ToString());
            Assert.EndsWith(".exe", command.ExecutableName);
        });
        Assert.False(MaintenanceCommandPolicy.TryResolve(MaintenanceOperation.OpenRecovery, @"C:\Windows", out _));
        Assert.False(MaintenanceCommandPolicy.TryResolve(MaintenanceOperation.IconCacheRebuild, @"C:\Windows", out _));
        Assert.True(MaintenanceCommandPolicy.TryResolve(MaintenanceOperation.ComponentRepair, @"C:\Windows", out var dism));
        Assert.Equal(("DISM.exe", "/Online /Cleanup-Image /RestoreHealth"), (dism.ExecutableName, string.Join(' ', dism.Arguments)));
        // After DISM, an exit code of 0 continues with the system file check and 3010 does not.
        Assert.True(MaintenanceCommandPolicy.ShouldContinueWithSfc(0));
        Assert.False(MaintenanceCommandPolicy.ShouldContinueWithSfc(3010));
    }

    [Fact]
    public void ADriverInstallResultCrossesTheElevatedProcessThroughItsExitCode()
    {
        // Every result that the Drivers page tells apart, with and without a pending restart.
        (string Status, bool Accepted, bool Restart)[] results =
        [
            ("driver-updates-installed", true, false), ("driver-updates-installed", true, true),
            ("no-driver-updates", true, false), ("driver-updates-partial", false, false), ("driver-updates-partial", false, true),
            ("windows-update-agent-unavailable", false, false), ("driver-search-failed", false, false),
            ("driver-download-failed", false, false), ("driver-license-required", false, false)
        ];

        Assert.All(results, expected =>
        {
            // Each status, acceptance and restart flag must survive the round trip; the two
            // trailing counts are not compared.
            var crossed = WindowsDriverUpdateClient.FromElevatedExitCode(WindowsDriverUpdateClient.ToElevatedExitCode(
                new ServiceActionResult(expected.Accepted, expected.Status, expected.Restart, 1, 0)));
            Assert.Equal(expected, (crossed.StatusCode, crossed.Accepted, crossed.RequiresRestart));
        });
        // 21 is the program's own refusal of the elevated mode.
        var refused = WindowsDriverUpdateClient.FromElevatedExitCode(21);
        Assert.Equal((false, "driver-update-failed"), (refused.Accepted, refused.StatusCode));
    }
}
