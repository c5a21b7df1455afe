/*
 * Produces a stream of lists of read-only hardware readings. Each sample from the underlying
 * monitor is mapped to sensor readings and then extended with GPU telemetry, disk reliability
 * counters, ACPI thermal zones and LibreHardwareMonitor WMI sensors. WMI rows are reshaped into
 * anonymous objects or dictionaries, serialized to JSON and handed to SafeSensorOutputParser for
 * parsing. Storage counters are queried again at most every ten seconds and reused in between; the
 * other sources are read on every sample. A source that returns no rows adds nothing to the list.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Read-only sensor readings: the system metrics of <see cref="WindowsHardwareMonitorService"/> under the
/// stable sensor ids (cpu.load, ram.load, ...), NVIDIA telemetry (NVML, else nvidia-smi), disk reliability
/// counters, ACPI thermal zones and, while it runs, LibreHardwareMonitor's WMI provider.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSafeHardwareSensorService : IHardwareSensorService
{
    /// <summary>
    /// This source tag replaces the one the parser set on every LibreHardwareMonitor reading.
    /// </summary>
    public const string LibreHardwareMonitorSource = "LibreHardwareMonitor";
    /// <summary>
    /// This is the minimum age of the cached storage readings before MonitorAsync queries the
    /// reliability counters again.
    /// </summary>
    private static readonly TimeSpan StorageInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Requests ten fields per GPU as bare comma-separated values, with no header and no units.
    /// ParseNvidiaCsv then parses this output.
    /// </summary>
    private static readonly string[] NvidiaSmiArguments =
    [
        "--query-gpu=index,name,temperature.gpu,utilization.gpu,memory.used,memory.total,power.draw,fan.speed,clocks.gr,clocks.mem",
        "--format=csv,noheader,nounits"
    ];

    private readonly IHardwareMonitorService monitor;
    private readonly IWindowsCommandRunner runner;

    public WindowsSafeHardwareSensorService()
        : this(new WindowsHardwareMonitorService(), new WindowsCommandRunner())
    {
    }

    /// <summary>
    /// The public constructor passes the Windows implementations of the monitor and the command
    /// runner here.
    /// </summary>
    internal WindowsSafeHardwareSensorService(IHardwareMonitorService monitor, IWindowsCommandRunner runner)
    {
        this.monitor = monitor;
        this.runner = runner;
    }

    public async IAsyncEnumerable<IReadOnlyList<HardwareSensorReading>> MonitorAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The storage cache lives across iterations. Starting the timestamp at MinValue makes the
        // elapsed time on the first sample far above ten seconds, so storage is read at once.
        IReadOnlyList<HardwareSensorReading> storage = [];
        var storageReadAt = DateTimeOffset.MinValue;
        await foreach (var metrics in monitor.MonitorAsync(cancellationToken).ConfigureAwait(false))
        {
            var readings = new List<HardwareSensorReading>(MapMetrics(metrics));
            // Within one sample the readings are added in this order: metrics, GPU, storage, then
            // ACPI and LibreHardwareMonitor.
            readings.AddRange(await ReadNvidiaAsync(cancellationToken).ConfigureAwait(false));
            if (DateTimeOffset.UtcNow - storageReadAt >= StorageInterval)
            {
                // Query is synchronous, so it runs on the thread pool. The timestamp is taken
                // after the read finishes, so the next read comes at least ten seconds after this
                // one ends.
                storage = await Task.Run(ReadStorage, cancellationToken).ConfigureAwait(false);
                storageReadAt = DateTimeOffset.UtcNow;
            }

            readings.AddRange(storage);
            // Unlike storage, the ACPI and LibreHardwareMonitor queries run again on every sample.
            readings.AddRange(await Task.Run(() => ReadAcpi().Concat(ReadLibreHardwareMonitor()).ToArray(), cancellationToken).ConfigureAwait(false));
            yield return readings;
        }
    }

    /// <summary>Maps the monitor's metric keys to the sensor ids that the Sensors page and the taskbar widget select.</summary>
    public static IReadOnlyList<HardwareSensorReading> MapMetrics(IReadOnlyDictionary<string, double> metrics)
    {
        var result = new List<HardwareSensorReading>();
        // Load thresholds are in percent. For example, a CPU load of 85 is above the warm 80 and
        // below the critical 95.
        Add(WindowsHardwareMonitorService.CpuUsedPercent, "cpu.load", "İşlemci", "Toplam yük", HardwareSensorKind.Load, "%", 80, 95);
        Add(WindowsHardwareMonitorService.MemoryUsedPercent, "ram.load", "Bellek", "Kullanılan bellek", HardwareSensorKind.Load, "%", 85, 95);
        Add(WindowsHardwareMonitorService.SystemDriveUsedPercent, "disk.system.used", "Sistem sürücüsü", "Kullanılan alan", HardwareSensorKind.Load, "%", 90, 97);
        Add(WindowsHardwareMonitorService.NetworkReceiveBytesPerSecond, "net.download", "Ağ", "İndirme", HardwareSensorKind.Network, "B/sn", null, null);
        Add(WindowsHardwareMonitorService.NetworkSendBytesPerSecond, "net.upload", "Ağ", "Yükleme", HardwareSensorKind.Network, "B/sn", null, null);
        return result;

        // Skips any metric that is absent, NaN, infinite or negative. A reading is listed only
        // when the monitor gave a usable value, and the network rates carry no thresholds.
        void Add(string key, string id, string hardware, string name, HardwareSensorKind kind, string unit, double? warm, double? critical)
        {
            if (metrics.TryGetValue(key, out var value) && double.IsFinite(value) && value >= 0)
            {
                result.Add(HardwareSensorReading.Available(id, hardware, name, kind, value, unit, warm, critical));
            }
        }
    }

    private async Task<IReadOnlyList<HardwareSensorReading>> ReadNvidiaAsync(CancellationToken cancellationToken)
    {
        // NVML readings take priority. nvidia-smi is tried only when NVML returned nothing and one
        // of the two known executable paths exists.
        var readings = await NvmlSensorReader.ReadAsync(cancellationToken).ConfigureAwait(false);
        var smi = new[]
        {
            Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe")
        }.FirstOrDefault(File.Exists);
        if (readings.Count > 0 || smi is null)
        {
            return readings;
        }

        try
        {
            // Output is parsed only when the exit code is zero, and the parsed readings are tagged
            // with the nvidia-smi source.
            var output = await runner.RunCapturedAsync(smi, NvidiaSmiArguments, cancellationToken).ConfigureAwait(false);
            return output.ExitCode == 0
                ? SafeSensorOutputParser.ParseNvidiaCsv(output.StandardOutput).Select(reading => reading with { Source = "nvidia-smi" }).ToArray()
                : [];
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            // If the tool cannot be started or read, these exception types give no GPU readings
            // instead of ending the stream.
            return [];
        }
    }

    private static IReadOnlyList<HardwareSensorReading> ReadStorage()
    {
        // Builds a map from DeviceId to friendly name. A disk without a name gets a generic label.
        var names = Query(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, FriendlyName FROM MSFT_PhysicalDisk")
            .ToDictionary(disk => disk["DeviceId"]?.ToString() ?? string.Empty, disk => disk["FriendlyName"]?.ToString() ?? "Depolama");
        // Each counter row is joined to its disk name by DeviceId and gets the same generic label
        // when no name matches. Its columns are renamed to camelCase keys before serialization for
        // ParseStorageJson.
        var counters = Query(@"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, Temperature, Wear, ReadErrorsTotal, WriteErrorsTotal, PowerOnHours FROM MSFT_StorageReliabilityCounter")
            .Select(counter => new Dictionary<string, object?>
            {
                ["deviceId"] = counter["DeviceId"]?.ToString(),
                ["name"] = names.GetValueOrDefault(counter["DeviceId"]?.ToString() ?? string.Empty, "Depolama"),
                ["temperature"] = counter["Temperature"],
                ["wear"] = counter["Wear"],
                ["readErrorsTotal"] = counter["ReadErrorsTotal"],
                ["writeErrorsTotal"] = counter["WriteErrorsTotal"],
                ["powerOnHours"] = counter["PowerOnHours"]
            }).ToArray();
        // When no counters are found, the parser is skipped and the result is empty.
        return counters.Length == 0 ? [] : SafeSensorOutputParser.ParseStorageJson(JsonSerializer.Serialize(counters));
    }

    /// <summary>
    /// Rows without a temperature are dropped, and the rest are converted to Celsius. For example,
    /// 3032 becomes 303.2 − 273.15, about 30.05, before it is rounded to one decimal.
    /// </summary>
    private static IReadOnlyList<HardwareSensorReading> ReadAcpi()
    {
        // CurrentTemperature is in tenths of a kelvin.
        var zones = Query(@"root\WMI", "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature")
            .Where(zone => zone["CurrentTemperature"] is not null)
            .Select(zone => new
            {
                name = zone["InstanceName"]?.ToString(),
                temperature = Math.Round(Convert.ToDouble(zone["CurrentTemperature"]) / 10 - 273.15, 1)
            }).ToArray();
        return zones.Length == 0 ? [] : SafeSensorOutputParser.ParseAcpiJson(JsonSerializer.Serialize(zones));
    }

    /// <summary>
    /// Keeps only sensor rows whose Value converts to a finite number. Each row is labelled with
    /// its parent hardware's name, looked up by Identifier, or with a generic label when the parent
    /// is unknown.
    /// </summary>
    private static IReadOnlyList<HardwareSensorReading> ReadLibreHardwareMonitor()
    {
        const string scope = @"root\LibreHardwareMonitor";
        var hardware = Query(scope, "SELECT Identifier, Name FROM Hardware")
            .ToDictionary(item => item["Identifier"]?.ToString() ?? string.Empty, item => item["Name"]?.ToString() ?? "Donanım");
        var sensors = Query(scope, "SELECT Identifier, SensorType, Name, Value, Parent FROM Sensor")
            .Where(sensor => sensor["Value"] is not null && double.IsFinite(Convert.ToDouble(sensor["Value"])))
            .Select(sensor => new
            {
                identifier = sensor["Identifier"]?.ToString(),
                sensorType = sensor["SensorType"]?.ToString(),
                hardware = hardware.GetValueOrDefault(sensor["Parent"]?.ToString() ?? string.Empty, "Donanım"),
                name = sensor["Name"]?.ToString(),
                value = Convert.ToDouble(sensor["Value"])
            }).ToArray();
        return sensors.Length == 0
            ? []
            : SafeSensorOutputParser.ParseLibreHardwareMonitorJson(JsonSerializer.Serialize(sensors))
                .Select(reading => reading with { Source = LibreHardwareMonitorSource }).ToArray();
    }

    /// <summary>
    /// Every WMI read in this class goes through WindowsSystemInformationService.Query, which takes
    /// the query before the scope.
    /// </summary>
    private static List<Dictionary<string, object?>> Query(string scope, string query)
        => WindowsSystemInformationService.Query(query, scope);
}
