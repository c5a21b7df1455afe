/*
 * Builds a flat string dictionary of operating system, firmware, board, processor, graphics,
 * memory and system drive facts. Most of them come from WMI rows that Query turns into property
 * dictionaries. Text, Number, Join and Set absorb missing rows and blank values, so a key appears
 * only when it has content; both interfaces return the same collection. Cancellation is checked
 * between groups of queries, never inside a query.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Policies;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Read-only system inventory through WMI (System.Management) and the Windows version keys.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSystemInformationService : ISystemInformationService, IHardwareDetectionService
{
    /// <summary>
    /// PB is the last unit, so larger values stay in PB with a big number.
    /// </summary>
    private static readonly string[] ByteUnits = ["B", "KB", "MB", "GB", "TB", "PB"];

    public Task<IReadOnlyDictionary<string, string>> GetAsync(CancellationToken cancellationToken)
        => Task.Run(() => Collect(cancellationToken), cancellationToken);

    /// <summary>
    /// Returns exactly what GetAsync returns.
    /// </summary>
    public Task<IReadOnlyDictionary<string, string>> DetectAsync(CancellationToken cancellationToken)
        => GetAsync(cancellationToken);

    /// <summary>Binary units (1 KB = 1024 B) with one decimal, in the current culture.</summary>
    public static string FormatBytes(long bytes)
    {
        double value = bytes;
        var unit = 0;
        // 1536 is divided once and becomes "1.5 KB", 2048 becomes "2 KB" because "0.#" drops a
        // zero decimal, and 1023 stays "1023 B". Math.Abs lets negative sizes scale the same way.
        while (Math.Abs(value) >= 1024 && unit < ByteUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + ByteUnits[unit];
    }

    /// <summary>Windows 11 shares major version 10 with Windows 10; the build tells them apart.</summary>
    public static string ResolveWindowsProductName(Version version)
        => WindowsSupportPolicy.IsWindows11(version)
            ? "Windows 11"
            : version.Major == 10 ? "Windows 10" : "Windows " + version.ToString(2);

    private static IReadOnlyDictionary<string, string> Collect(CancellationToken cancellationToken)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var version = Environment.OSVersion.Version;
        // The WMI caption is preferred; with no row or a blank caption, the name is derived from
        // the version.
        var os = Query("SELECT Caption FROM Win32_OperatingSystem").FirstOrDefault();
        Set(values, "os", Text(os, "Caption") ?? ResolveWindowsProductName(version));
        using (var current = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            // With build B and an integer UBR value R the text is "B.R"; without UBR it is B
            // alone.
            var build = current?.GetValue("UBR") is int revision ? $"{version.Build}.{revision}" : version.Build.ToString(CultureInfo.InvariantCulture);
            // A DisplayVersion string D turns the build text into "D (B.R)".
            Set(values, "build", current?.GetValue("DisplayVersion") is string display ? $"{display} ({build})" : build);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var computer = Query("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem").FirstOrDefault();
        Set(values, "manufacturer", Text(computer, "Manufacturer"));
        Set(values, "model", Text(computer, "Model"));
        var bios = Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
        // A WMI datetime begins with yyyymmdd, which becomes " (yyyy-mm-dd)" appended after
        // manufacturer and version. Shorter text adds nothing.
        var released = Text(bios, "ReleaseDate") is { Length: >= 8 } date
            ? $" ({date[..4]}-{date[4..6]}-{date[6..8]})"
            : string.Empty;
        Set(values, "bios", Join(" ", Text(bios, "Manufacturer"), Text(bios, "SMBIOSBIOSVersion")) + released);
        var board = Query("SELECT Manufacturer, Product, Version, SerialNumber FROM Win32_BaseBoard").FirstOrDefault();
        Set(values, "baseboard", Join(" ", Text(board, "Manufacturer"), Text(board, "Product")));
        Set(values, "baseboard-version", Text(board, "Version"));
        Set(values, "baseboard-serial", Text(board, "SerialNumber"));

        cancellationToken.ThrowIfCancellationRequested();
        // Several processors or adapters are joined with a middle dot, and rows without a name are
        // dropped.
        Set(values, "processor", Join(" · ", Query("SELECT Name FROM Win32_Processor").Select(item => Text(item, "Name")).ToArray()));
        Set(values, "graphics", Join(" · ", Query("SELECT Name FROM Win32_VideoController").Select(item => Text(item, "Name")).ToArray()));
        var modules = Query("SELECT Manufacturer, PartNumber, Capacity, ConfiguredClockSpeed, DeviceLocator FROM Win32_PhysicalMemory");
        // The sum of module capacities is preferred; TotalPhysicalMemory is used only when no
        // module reports one.
        var installed = modules.Sum(module => Number(module, "Capacity"));
        var total = installed > 0 ? installed : Number(computer, "TotalPhysicalMemory");
        if (total > 0)
        {
            Set(values, "memory", FormatBytes(total));
        }

        // The MemoryDevices values of the arrays the Use filter keeps are summed. The result is
        // shown next to the module count, as in "2 / 4".
        var slots = Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray WHERE Use = 3").Sum(array => Number(array, "MemoryDevices"));
        if (slots > 0)
        {
            Set(values, "memory-slots", $"{modules.Count} / {slots}");
        }

        for (var index = 0; index < modules.Count; index++)
        {
            var module = modules[index];
            var speed = Number(module, "ConfiguredClockSpeed");
            // Two-digit numbering (memory-module-01, -02 …) keeps the keys in order up to 99. A
            // speed of 0 and blank parts are left out of the line.
            Set(values, $"memory-module-{index + 1:00}", Join(" · ",
                Join(" ", Text(module, "Manufacturer"), Text(module, "PartNumber")),
                FormatBytes(Number(module, "Capacity")),
                speed > 0 ? $"{speed} MT/s" : null,
                Text(module, "DeviceLocator")));
        }

        // Written directly, so this key is always present.
        values["architecture"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            // Used space counts all free space, not only the part available to the current user.
            // 256 GB total with 64 GB free shows as "… / 256 GB (75%)" after a name trimmed to
            // "C:".
            var used = drive.TotalSize - drive.TotalFreeSpace;
            values["system-drive"] = $"{drive.Name.TrimEnd('\\')} {drive.DriveFormat} · {FormatBytes(used)} / {FormatBytes(drive.TotalSize)} ({100d * used / drive.TotalSize:0}%)";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The drive stays out of the inventory.
        }

        return values;
    }

    /// <summary>Runs a WMI query; a missing provider or denied access yields no rows.</summary>
    internal static List<Dictionary<string, object?>> Query(string query, string scope = @"root\cimv2")
    {
        var rows = new List<Dictionary<string, object?>>();
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();
            foreach (var item in results)
            {
                // Each result object is disposed once its properties have been copied into the
                // row.
                using (item)
                {
                    rows.Add(item.Properties.Cast<PropertyData>().ToDictionary(property => property.Name, object? (property) => property.Value));
                }
            }
        }
        catch (Exception exception) when (exception is ManagementException or COMException or UnauthorizedAccessException)
        {
            rows.Clear();
        }

        return rows;
    }

    private static string? Text(Dictionary<string, object?>? row, string name)
        => row?.GetValueOrDefault(name)?.ToString()?.Trim() is { Length: > 0 } text ? text : null;

    private static long Number(Dictionary<string, object?>? row, string name)
        => row?.GetValueOrDefault(name) is { } value ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : 0;

    private static string Join(string separator, params string?[] parts)
        => string.Join(separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)));

    private static void Set(Dictionary<string, string> values, string key, string? value)
    {
        // Blank values never create a key and never overwrite an existing one.
        if (!string.IsNullOrWhiteSpace(value))
        {
            values[key] = value;
        }
    }
}
