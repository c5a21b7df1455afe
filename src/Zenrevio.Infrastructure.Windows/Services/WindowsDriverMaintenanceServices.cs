using System.Diagnostics;
using System.Runtime.Versioning;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Validates that a generic driver listing contains a compatible NVIDIA hardware identifier.</summary>
public static class NvidiaDriverUpdatePolicy
{
    public static bool IsNvidiaHardware(string hardwareId) => !string.IsNullOrWhiteSpace(hardwareId) && hardwareId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase);
    public static bool IsNvidiaDriver(DriverInfo driver) => IsNvidiaHardware(driver.DeviceId) || driver.HardwareIds?.Any(IsNvidiaHardware) == true || driver.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || driver.Provider?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>Validates that generic driver listings contain AMD or ATI hardware identifiers.</summary>
public static class AmdDriverUpdatePolicy {
    public static bool IsAmdHardware(string hardwareId) => !string.IsNullOrWhiteSpace(hardwareId) && (hardwareId.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase) || hardwareId.Contains("VEN_1022", StringComparison.OrdinalIgnoreCase) || hardwareId.StartsWith(@"ACPI\AMD", StringComparison.OrdinalIgnoreCase));
    public static bool IsAmdDriver(DriverInfo driver) => IsAmdHardware(driver.DeviceId) || driver.HardwareIds?.Any(IsAmdHardware) == true || driver.Name.Contains("AMD", StringComparison.OrdinalIgnoreCase) || driver.Name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || driver.Provider?.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>Builds constrained Bing searches that route users to a vendor-owned driver page without storing a manual download URL.</summary>
public static class VendorDriverSearchPolicy {
    public static Uri CreateNvidiaSearchUri(string? graphicsModel) => CreateSearchUri(NormalizeModel(graphicsModel) ?? "NVIDIA graphics", "nvidia.com");
    public static Uri CreateAmdSearchUri(string? graphicsModel) => CreateSearchUri(NormalizeModel(graphicsModel) ?? "AMD chipset", "amd.com");

    /// <summary>Selects the best vendor model from a complete WMI graphics summary rather than assuming one controller per system.</summary>
    public static string? SelectGraphicsModel(string? graphicsSummary, string vendor) {
        if (string.IsNullOrWhiteSpace(graphicsSummary)) return null;
        return graphicsSummary.Split(['·', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeModel)
            .FirstOrDefault(model => model?.Contains(vendor, StringComparison.OrdinalIgnoreCase) == true || vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase) && model?.Contains("Radeon", StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>Extracts only the query parameter from a previously generated search URI for safe in-process preview navigation.</summary>
    public static string ReadSearchQuery(Uri uri) {
        var query = uri.Query.TrimStart('?');
        var value = query.StartsWith("q=", StringComparison.OrdinalIgnoreCase) ? query[2..] : query;
        return Uri.UnescapeDataString(value.Replace('+', ' '));
    }

    private static Uri CreateSearchUri(string model, string officialDomain) {
        var query = Uri.EscapeDataString($"{model} driver site:{officialDomain}");
        return new("https://www.bing.com/search?q=" + query);
    }

    private static string? NormalizeModel(string? value) {
        if (string.IsNullOrWhiteSpace(value) || value.Trim() == "-") return null;
        var normalized = string.Join(' ', value.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length > 160 ? normalized[..160] : normalized;
    }
}

/// <summary>Shell navigation service without an unverified NVIDIA direct-download URL.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsNvidiaDriverUpdateService : INvidiaDriverUpdateService
{
    public Task<ServiceActionResult> OpenOfficialUpdaterAsync(string? graphicsModel, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The shell gives no process when a running browser takes the address; a failed open throws.
            using var process = Process.Start(new ProcessStartInfo(VendorDriverSearchPolicy.CreateNvidiaSearchUri(graphicsModel).AbsoluteUri) { UseShellExecute = true });
            return Task.FromResult(new ServiceActionResult(true, "nvidia-official-search-opened"));
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return Task.FromResult(new ServiceActionResult(false, "nvidia-updater-open-failed"));
        }
    }
}

/// <summary>Shell navigation service for AMD search, without a hardware-unverified direct download URL.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAmdDriverUpdateService : IAmdDriverUpdateService {
    public Task<ServiceActionResult> OpenOfficialUpdaterAsync(string? graphicsModel, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        try {
            using var process = Process.Start(new ProcessStartInfo(VendorDriverSearchPolicy.CreateAmdSearchUri(graphicsModel).AbsoluteUri) { UseShellExecute = true });
            return Task.FromResult(new ServiceActionResult(true, "amd-official-search-opened"));
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) {
            return Task.FromResult(new ServiceActionResult(false, "amd-updater-open-failed"));
        }
    }
}
