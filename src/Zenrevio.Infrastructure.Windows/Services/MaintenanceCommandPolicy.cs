/*
 * Maps each maintenance operation to a fixed executable name and argument list, so callers can
 * only run the commands listed here. Unknown operations resolve to an empty descriptor and report
 * false. The windows folder is used only to find the drive root for the disk scan.
 */
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Pure allowlist policy shared by runtime execution and unit tests.</summary>
public static class MaintenanceCommandPolicy {
    /// <summary>
    /// The PowerShell entries name a path relative to a folder, unlike the bare executable names of
    /// the others. Each script sets ErrorActionPreference to Stop inside try/catch, so any failure
    /// ends with exit code 1. The update cache script stops wuauserv and bits, removes the Download
    /// folder's contents while ignoring removal errors, and restarts both services. Each Dns entry
    /// sets fixed server addresses on every physical adapter whose status is Up and then clears the
    /// DNS client cache; DnsAutomatic resets the addresses instead. The disk scan turns C:\Windows
    /// into the root C:\ and then C:, and falls back to C: when there is no root.
    /// </summary>
    public static bool TryResolve(MaintenanceOperation operation, string windowsFolder, out MaintenanceCommandDescriptor descriptor) {
        descriptor = operation switch {
            MaintenanceOperation.ComponentRepair => new("DISM.exe", ["/Online", "/Cleanup-Image", "/RestoreHealth"]),
            MaintenanceOperation.SystemFileVerify => new("sfc.exe", ["/verifyonly"]),
            MaintenanceOperation.DiskScan => new("chkdsk.exe", [Path.GetPathRoot(Path.GetFullPath(windowsFolder))?.TrimEnd('\\') ?? "C:", "/scan"]),
            MaintenanceOperation.NetworkFlushDns => new("ipconfig.exe", ["/flushdns"]),
            MaintenanceOperation.NetworkResetWinsock => new("netsh.exe", ["winsock", "reset"]),
            MaintenanceOperation.NetworkResetTcpIp => new("netsh.exe", ["int", "ip", "reset"]),
            MaintenanceOperation.NetworkResetProxy => new("netsh.exe", ["winhttp", "reset", "proxy"]),
            MaintenanceOperation.ComponentCleanup => new("DISM.exe", ["/Online", "/Cleanup-Image", "/StartComponentCleanup"]),
            MaintenanceOperation.DriveOptimize => new("defrag.exe", ["/C", "/O"]),
            MaintenanceOperation.WindowsUpdateCacheClear => new("WindowsPowerShell\\v1.0\\powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference='Stop';try{Stop-Service wuauserv,bits -Force;Get-ChildItem \"$env:WINDIR\\SoftwareDistribution\\Download\" -Force|Remove-Item -Recurse -Force -ErrorAction SilentlyContinue;Start-Service wuauserv,bits}catch{exit 1}"]),
            MaintenanceOperation.DeliveryOptimizationCacheClear => new("WindowsPowerShell\\v1.0\\powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference='Stop';try{Delete-DeliveryOptimizationCache -Force}catch{exit 1}"]),
            MaintenanceOperation.DnsCloudflare => new("WindowsPowerShell\\v1.0\\powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference='Stop';try{Get-NetAdapter -Physical|Where-Object Status -eq 'Up'|ForEach-Object{Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ServerAddresses '1.1.1.1','1.0.0.1','2606:4700:4700::1111','2606:4700:4700::1001'};Clear-DnsClientCache}catch{exit 1}"]),
            MaintenanceOperation.DnsGoogle => new("WindowsPowerShell\\v1.0\\powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference='Stop';try{Get-NetAdapter -Physical|Where-Object Status -eq 'Up'|ForEach-Object{Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ServerAddresses '8.8.8.8','8.8.4.4','2001:4860:4860::8888','2001:4860:4860::8844'};Clear-DnsClientCache}catch{exit 1}"]),
            MaintenanceOperation.DnsQuad9 => new("WindowsPowerShell\\v1.0\\powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference='Stop';try{Get-NetAdapter -Physical|Where-Object Status -eq 'Up'|ForEach-Object{Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ServerAddresses '9.9.9.9','149.112.112.112','2620:fe::fe','2620:fe::9'};Clear-DnsClientCache}catch{exit 1}"]),
            MaintenanceOperation.DnsAutomatic => new("WindowsPowerShell\\v1.0\\powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference='Stop';try{Get-NetAdapter -Physical|Where-Object Status -eq 'Up'|ForEach-Object{Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ResetServerAddresses};Clear-DnsClientCache}catch{exit 1}"]),
            _ => new(string.Empty, Array.Empty<string>())
        };
        // Only the default arm yields an empty executable name, so false means the operation is
        // not on the list.
        return descriptor.ExecutableName.Length > 0;
    }
    /// <summary>The system file check follows only after a successful DISM repair.</summary>
    public static bool ShouldContinueWithSfc(int dismExitCode) => dismExitCode == 0;
}
