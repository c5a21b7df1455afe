/*
 * Turns raw sensor tool output into HardwareSensorReading lists: comma-separated GPU rows, storage
 * JSON, hardware-monitor JSON and ACPI thermal JSON. Each parser checks every value for being
 * numeric, finite and inside a plausible range, and drops it quietly if not. Malformed JSON gives
 * an empty list. The helpers Add, AddJsonNumber and TryNumber hold these checks, and nothing is
 * shared between calls. The other classes meet the application, package, download and
 * hardware-detection contracts by returning fixed empty, null or false results without touching
 * the system.
 */
using System.Globalization;
using System.Text.Json;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

public static class SafeSensorOutputParser
{
    /// <summary>
    /// Expects columns in this order: index, hardware name, temperature, load, used memory, total
    /// memory, then optionally power, fan, core clock and memory clock. A null input counts as
    /// empty.
    /// </summary>
    public static IReadOnlyList<HardwareSensorReading> ParseNvidiaCsv(string output)
    {
        var result = new List<HardwareSensorReading>();
        foreach (var line in (output ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var cells = line.Split(',', StringSplitOptions.TrimEntries);
            // Skips lines with fewer than six cells or a non-integer first cell, such as a header
            // row.
            if (cells.Length < 6 || !int.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)) continue;
            var hardware = cells[1];
            // Add drops a temperature outside -30..150, so a value like "[N/A]" or 200 gives no
            // reading rather than a bad one.
            Add(result, $"gpu.{index}.temp", hardware, "GPU", HardwareSensorKind.Temperature, cells[2], "°C", 75, 88, -30, 150);
            Add(result, $"gpu.{index}.load", hardware, "GPU", HardwareSensorKind.Usage, cells[3], "%", 80, 95, 0, 100);
            // Memory is turned into a percentage, for example used 2048 and total 8192 give 25%.
            // The total > 0 check prevents dividing by zero.
            if (TryNumber(cells[4], out var used) && TryNumber(cells[5], out var total) && total > 0)
            {
                result.Add(HardwareSensorReading.Available($"gpu.{index}.memory", hardware, "VRAM", HardwareSensorKind.Memory, used / total * 100, "%", 85, 95));
            }
            // Rows with six to nine cells yield only temperature, load and memory readings.
            if (cells.Length >= 10)
            {
                Add(result, $"gpu.{index}.power", hardware, "Güç", HardwareSensorKind.Power, cells[6], "W", null, null, 0, 1000);
                Add(result, $"gpu.{index}.fan", hardware, "Fan", HardwareSensorKind.Fan, cells[7], "%", null, null, 0, 100);
                Add(result, $"gpu.{index}.clock.core", hardware, "Çekirdek hızı", HardwareSensorKind.Clock, cells[8], "MHz", null, null, 0, 10000);
                Add(result, $"gpu.{index}.clock.memory", hardware, "Bellek hızı", HardwareSensorKind.Clock, cells[9], "MHz", null, null, 0, 30000);
            }
        }
        return result;
    }

    /// <summary>
    /// The root may be an array of devices or a single device object. Each numeric property that is
    /// present becomes a reading under the prefix "storage." plus the cleaned device id.
    /// </summary>
    public static IReadOnlyList<HardwareSensorReading> ParseStorageJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var document = JsonDocument.Parse(json);
            var result = new List<HardwareSensorReading>();
            foreach (var item in AsArray(document.RootElement))
            {
                var deviceId = item.TryGetProperty("deviceId", out var id) ? id.ToString() : string.Empty;
                var name = item.TryGetProperty("name", out var value) ? value.ToString() : "Depolama";
                // A deviceId of "Disk-0" gives the prefix "storage.Disk0". A missing or all-symbol
                // id gives "storage.unknown".
                var prefix = "storage." + SanitizeId(deviceId);
                AddJsonNumber(result, item, "temperature", prefix + ".temp", name, "Sıcaklık", HardwareSensorKind.Temperature, "°C", -30, 150, 55, 70);
                AddJsonNumber(result, item, "wear", prefix + ".wear", name, "Aşınma", HardwareSensorKind.Memory, "%", 0, 100, 80, 95);
                // Error counts have no upper bound. Any single error reaches the warm threshold,
                // and 100 reaches critical.
                AddJsonNumber(result, item, "readErrorsTotal", prefix + ".read-errors", name, "Okuma hatası", HardwareSensorKind.Memory, string.Empty, 0, double.MaxValue, warm: 1, critical: 100);
                AddJsonNumber(result, item, "writeErrorsTotal", prefix + ".write-errors", name, "Yazma hatası", HardwareSensorKind.Memory, string.Empty, 0, double.MaxValue, warm: 1, critical: 100);
                AddJsonNumber(result, item, "powerOnHours", prefix + ".hours", name, "Çalışma süresi", HardwareSensorKind.Memory, "sa", 0, double.MaxValue);
            }
            return result;
        }
        catch (JsonException) { return []; }
    }
    /// <summary>
    /// An entry is used only if it has an identifier, a sensorType and a finite JSON number value.
    /// The value's range then decides whether the type is accepted.
    /// </summary>
    public static IReadOnlyList<HardwareSensorReading> ParseLibreHardwareMonitorJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var document = JsonDocument.Parse(json);
            var result = new List<HardwareSensorReading>();
            foreach (var item in AsArray(document.RootElement))
            {
                if (!item.TryGetProperty("identifier", out var identifier) || !item.TryGetProperty("sensorType", out var type) ||
                    !item.TryGetProperty("value", out var valueElement) || valueElement.ValueKind != JsonValueKind.Number ||
                    !valueElement.TryGetDouble(out var value) || !double.IsFinite(value)) continue;
                var sensorIdentifier = identifier.ToString();
                var sensorType = type.ToString();
                var hardware = item.TryGetProperty("hardware", out var hardwareName) ? hardwareName.ToString() : "Donanım";
                var sensorName = item.TryGetProperty("name", out var name) ? name.ToString() : "Sensör";
                // Drops warning and critical limit temperatures and any "D3D Shared" sensor before
                // mapping.
                if (IsNoiseSensor(sensorType, sensorName)) continue;
                // Each known type maps to a kind, unit and optional thresholds only when the value
                // is within that type's range. An unknown type or an out-of-range value falls
                // through to null. For example, a Load reading of 120 is discarded.
                var mapped = sensorType switch
                {
                    "Temperature" when value is >= -30 and <= 150 => (HardwareSensorKind.Temperature, "°C", 75d, 90d),
                    "Load" when value is >= 0 and <= 100 => (HardwareSensorKind.Usage, "%", 80d, 95d),
                    "Fan" when value is >= 0 and <= 30000 => (HardwareSensorKind.Fan, "RPM", null, null),
                    "Clock" when value is >= 0 and <= 30000 => (HardwareSensorKind.Clock, "MHz", null, null),
                    "Power" when value is >= 0 and <= 2000 => (HardwareSensorKind.Power, "W", null, null),
                    "Voltage" when value is >= -50 and <= 50 => (HardwareSensorKind.Voltage, "V", null, null),
                    "Data" when value is >= 0 and <= 1000000 => (HardwareSensorKind.Memory, "GB", null, null),
                    "SmallData" when value is >= 0 and <= 1000000 => (HardwareSensorKind.Memory, "MB", null, null),
                    "Throughput" when value >= 0 => (HardwareSensorKind.Network, "B/sn", null, null),
                    "Level" when value is >= 0 and <= 100 => (HardwareSensorKind.Usage, "%", null, null),
                    "Control" when value is >= 0 and <= 100 => (HardwareSensorKind.Usage, "%", null, null),
                    "Energy" when value >= 0 => (HardwareSensorKind.Power, "Wh", null, null),
                    "Current" when value >= 0 => (HardwareSensorKind.Power, "A", null, null),
                    _ => default((HardwareSensorKind Kind, string Unit, double? Warm, double? Critical)?)
                };
                if (mapped is null) continue;
                // "/amdcpu/0/temperature/2" becomes "lhm.amdcpu.0.temperature.2".
                var readingId = "lhm." + SanitizeSensorId(sensorIdentifier);
                // The first qualifying entry, in input order, claims each fixed id (cpu.temp,
                // gpu.0.temp, motherboard.temp, fan.0.speed). Later matches keep their "lhm." id.
                // Each claim check scans the readings added so far. If a claimed id is already
                // taken, the later branches are still tried.
                if (sensorType == "Temperature" && sensorIdentifier.Contains("cpu", StringComparison.OrdinalIgnoreCase) && IsCpuHeadlineTemperature(sensorName) && result.All(reading => reading.Id != "cpu.temp")) readingId = "cpu.temp";
                else if (sensorType == "Temperature" && sensorIdentifier.Contains("gpu", StringComparison.OrdinalIgnoreCase) && sensorName.Contains("Core", StringComparison.OrdinalIgnoreCase) && result.All(reading => reading.Id != "gpu.0.temp")) readingId = "gpu.0.temp";
                else if (sensorType == "Temperature" && (sensorIdentifier.Contains("lpc", StringComparison.OrdinalIgnoreCase) || sensorIdentifier.Contains("mainboard", StringComparison.OrdinalIgnoreCase)) && result.All(reading => reading.Id != "motherboard.temp")) readingId = "motherboard.temp";
                else if (sensorType == "Fan" && result.All(reading => reading.Id != "fan.0.speed")) readingId = "fan.0.speed";
                result.Add(HardwareSensorReading.Available(readingId, hardware, sensorName, mapped.Value.Kind, value, mapped.Value.Unit, mapped.Value.Warm, mapped.Value.Critical));
            }
            return result;
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// "CPU Package" and "Core (Tctl/Tdie)" qualify, while "CCD1 (Tdie)" is excluded by the CCD
    /// check.
    /// </summary>
    private static bool IsCpuHeadlineTemperature(string name) => name.Contains("Package", StringComparison.OrdinalIgnoreCase) || name.Contains("Tctl", StringComparison.OrdinalIgnoreCase) || (name.Contains("Tdie", StringComparison.OrdinalIgnoreCase) && !name.Contains("CCD", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the "D3D Shared" test applies to every sensor
    /// type, not only temperatures.
    /// </summary>
    private static bool IsNoiseSensor(string sensorType, string name) => sensorType == "Temperature" && (name.Contains("Warning Temperature", StringComparison.OrdinalIgnoreCase) || name.Contains("Critical Temperature", StringComparison.OrdinalIgnoreCase)) || name.StartsWith("D3D Shared", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts an array or a single element. Only the numeric "temperature" property within
    /// -30..150 is read.
    /// </summary>
    public static IReadOnlyList<HardwareSensorReading> ParseAcpiJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var document = JsonDocument.Parse(json);
            var items = document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement.EnumerateArray().ToArray() : [document.RootElement];
            var result = new List<HardwareSensorReading>();
            // The index advances only for accepted entries, so ids stay dense (acpi.0, acpi.1)
            // even when entries in between are skipped. The default name "ACPI n" is 1-based.
            var index = 0;
            foreach (var item in items)
            {
                if (!item.TryGetProperty("temperature", out var temperature) || temperature.ValueKind != JsonValueKind.Number ||
                    !temperature.TryGetDouble(out var value) || value is < -30 or > 150) continue;
                var name = item.TryGetProperty("name", out var label) ? label.ToString() : $"ACPI {index + 1}";
                // Here the entry's name is passed as the hardware, and the sensor name is a fixed
                // label.
                result.Add(HardwareSensorReading.Available($"acpi.{index++}.temp", name, "Sistem bölgesi", HardwareSensorKind.Temperature, value, "°C", 75, 90));
            }
            return result;
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// The range check is inclusive on both ends, and text that TryNumber rejects is ignored
    /// silently.
    /// </summary>
    private static void Add(List<HardwareSensorReading> result, string id, string hardware, string name, HardwareSensorKind kind, string text, string unit, double? warm, double? critical, double min, double max)
    {
        if (!TryNumber(text, out var value) || value < min || value > max) return;
        result.Add(HardwareSensorReading.Available(id, hardware, name, kind, value, unit, warm, critical));
    }

    /// <summary>
    /// A scalar root such as a number or string gives no items rather than an error.
    /// </summary>
    private static JsonElement[] AsArray(JsonElement root) => root.ValueKind switch
    {
        JsonValueKind.Array => root.EnumerateArray().ToArray(),
        JsonValueKind.Object => [root],
        _ => []
    };

    /// <summary>
    /// The property must be a JSON number, so a string such as "45" is ignored. The min and max
    /// bounds are inclusive.
    /// </summary>
    private static void AddJsonNumber(List<HardwareSensorReading> result, JsonElement item, string property, string id, string hardware, string name, HardwareSensorKind kind, string unit, double min, double max, double? warm = null, double? critical = null)
    {
        if (item.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.Number &&
            element.TryGetDouble(out var value) && double.IsFinite(value) && value >= min && value <= max)
        {
            result.Add(HardwareSensorReading.Available(id, hardware, name, kind, value, unit, warm, critical));
        }
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float accepts "45.5" but rejects "45,5", and NaN or
    /// infinity is rejected after parsing.
    /// </summary>
    private static bool TryNumber(string value, out double result) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && double.IsFinite(result);

    private static string SanitizeId(string value)
    {
        // Keeps only letters and digits, so "PCI\VEN_1" becomes "PCIVEN1". An empty result falls
        // back to "unknown" so the id prefix is never bare.
        var result = new string(value.Where(char.IsLetterOrDigit).ToArray());
        return result.Length is 0 ? "unknown" : result;
    }
    /// <summary>
    /// Strips leading and trailing slashes, lowercases letters and digits, and turns every other
    /// character into a dot, then trims outer dots.
    /// </summary>
    private static string SanitizeSensorId(string value) => new string(value.Trim('/').Select(character => char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '.').ToArray()).Trim('.');
}

public sealed class SafeApplicationCatalogService : IApplicationCatalogService
{
    /// <summary>
    /// Always completes at once with an empty catalog.
    /// </summary>
    public Task<IReadOnlyList<ApplicationPackage>> GetCatalogAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<ApplicationPackage>>([]);
}

/// <summary>
/// Search always finds nothing, and install always returns the same fixed result carrying
/// "not-implemented".
/// </summary>
public sealed class SafeWinGetService : IWinGetService
{
    public Task<IReadOnlyList<ApplicationPackage>> SearchAsync(string query, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<ApplicationPackage>>([]);
    public Task<ServiceActionResult> InstallAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress>? progress, CancellationToken cancellationToken) => Unavailable();
    private static Task<ServiceActionResult> Unavailable() => Task.FromResult(new ServiceActionResult(false, "not-implemented", false, 0, 0));
}

public sealed class SafeInstalledApplicationService : IInstalledApplicationService
{
    /// <summary>
    /// Lists no installed applications and reports the update count as null rather than zero.
    /// Update and uninstall return a fixed "not-implemented" result.
    /// </summary>
    public Task<IReadOnlyList<ApplicationPackage>> GetInstalledAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<ApplicationPackage>>([]);
    public Task<int?> GetAvailableUpdateCountAsync(CancellationToken cancellationToken) => Task.FromResult<int?>(null);
    public Task<ServiceActionResult> UpdateAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress>? progress, CancellationToken cancellationToken) => Task.FromResult(new ServiceActionResult(false, "not-implemented", false, 0, 0));
    public Task<ServiceActionResult> UninstallAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress>? progress, CancellationToken cancellationToken) => Task.FromResult(new ServiceActionResult(false, "not-implemented", false, 0, 0));
}

public sealed class SafeOfficialDownloadService : IOfficialDownloadService
{
    /// <summary>
    /// Download always yields null and signature checks always yield false, so callers never
    /// receive a file or a passing verification.
    /// </summary>
    public Task<DownloadResult?> DownloadAsync(Uri officialSource, string destinationPath, IProgress<OperationProgress>? progress, CancellationToken cancellationToken) => Task.FromResult<DownloadResult?>(null);
    public Task<bool> VerifySignatureAsync(string filePath, CancellationToken cancellationToken) => Task.FromResult(false);
}

public sealed class SafeHardwareDetectionService : IHardwareDetectionService
{
    /// <summary>
    /// Returns a new empty dictionary on each call.
    /// </summary>
    public Task<IReadOnlyDictionary<string, string>> DetectAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());
}
