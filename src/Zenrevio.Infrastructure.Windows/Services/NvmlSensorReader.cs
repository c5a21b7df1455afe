/*
 * Reads NVIDIA GPU telemetry by loading nvml.dll at runtime, calling its exports through delegates
 * and turning each device's values into sensor readings. ReadAsync runs the blocking work on the
 * thread pool. Read tries the known library paths, ReadLibrary initialises NVML, walks the devices
 * and shuts NVML down, ReadDevice gathers one snapshot per device, and MapSnapshot filters and
 * labels the values. Every export is looked up by name, and a missing export or a non-success
 * status leaves only that value null instead of failing the read.
 */
using System.Runtime.InteropServices;
using System.Text;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>One NVML reading of a GPU; a value is null where the driver does not report it.</summary>
public sealed record NvmlGpuSnapshot(
    uint Index,
    string Name,
    uint? TemperatureC,
    uint? LoadPercent,
    ulong? MemoryUsedBytes,
    ulong? MemoryTotalBytes,
    uint? PowerMilliwatts,
    uint? FanPercent,
    uint? CoreClockMhz,
    uint? MemoryClockMhz);

/// <summary>
/// Read-only NVIDIA telemetry through the vendor-installed nvml.dll. No driver,
/// device control or clock state is changed.
/// </summary>
public static class NvmlSensorReader
{
    /// <summary>
    /// NVML status code for success; every native call is compared with it, and any other code is
    /// treated as no value.
    /// </summary>
    private const int Success = 0;

    public static Task<IReadOnlyList<HardwareSensorReading>> ReadAsync(
        CancellationToken cancellationToken)
    {
        // Task.Run keeps library loading and native calls off the caller's thread; a token that is
        // already cancelled stops the work before it starts, and a later cancellation comes from
        // the checks inside Read and ReadLibrary as OperationCanceledException.
        return Task.Run<IReadOnlyList<HardwareSensorReading>>(
            () => Read(cancellationToken), cancellationToken);
    }

    private static IReadOnlyList<HardwareSensorReading> Read(
        CancellationToken cancellationToken)
    {
        // No load is attempted on other platforms, and an empty list comes back.
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<HardwareSensorReading>();
        }

        string windows = Environment.GetFolderPath(
            Environment.SpecialFolder.Windows);
        string programFiles = Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles);
        // Candidates are tried in this order, and only paths that exist on disk are attempted.
        string[] candidates =
        {
            Path.Combine(windows, "System32", "nvml.dll"),
            Path.Combine(programFiles, "NVIDIA Corporation", "NVSMI", "nvml.dll"),
        };

        foreach (string candidate in candidates.Where(File.Exists))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the load and call failures named in the filter move on to the next path;
            // cancellation and any other exception propagate.
            try
            {
                if (!NativeLibrary.TryLoad(candidate, out nint library))
                {
                    continue;
                }

                try
                {
                    // The first library that loads ends the search, even when ReadLibrary yields
                    // an empty list because initialisation or counting failed.
                    return ReadLibrary(library, cancellationToken);
                }
                finally
                {
                    // The library is freed only after ReadLibrary returns, so its own shutdown
                    // call has already run by then.
                    NativeLibrary.Free(library);
                }
            }
            catch (Exception exception) when (exception is BadImageFormatException or
                DllNotFoundException or EntryPointNotFoundException or SEHException)
            {
                // The next known official nvml.dll path may be valid.
            }
        }

        return Array.Empty<HardwareSensorReading>();
    }

    private static IReadOnlyList<HardwareSensorReading> ReadLibrary(
        nint library,
        CancellationToken cancellationToken)
    {
        // All four exports needed to enumerate devices are required; if any is missing or
        // initialisation fails, nothing is read and shutdown is not called.
        Init? initialise = Export<Init>(library, "nvmlInit_v2");
        Shutdown? shutdown = Export<Shutdown>(library, "nvmlShutdown");
        GetCount? count = Export<GetCount>(library, "nvmlDeviceGetCount_v2");
        GetHandle? handle = Export<GetHandle>(library, "nvmlDeviceGetHandleByIndex_v2");
        if (initialise is null || shutdown is null || count is null ||
            handle is null || initialise() != Success)
        {
            return Array.Empty<HardwareSensorReading>();
        }

        try
        {
            if (count(out uint deviceCount) != Success)
            {
                return Array.Empty<HardwareSensorReading>();
            }

            var results = new List<HardwareSensorReading>();
            // At most 16 devices are read: a reported count of 20 reads indices 0 through 15.
            for (uint i = 0; i < Math.Min(deviceCount, 16); i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A failed call or a zero handle skips only that index; the other devices are
                // still read.
                if (handle(i, out nint device) != Success || device == 0)
                {
                    continue;
                }

                NvmlGpuSnapshot snapshot = ReadDevice(library, device, i);
                results.AddRange(MapSnapshot(snapshot));
            }

            return results;
        }
        finally
        {
            // Runs on every path after a successful initialisation, including a count failure and
            // cancellation.
            shutdown();
        }
    }

    private static NvmlGpuSnapshot ReadDevice(nint library, nint device, uint index)
    {
        // Fallback name kept when the export is missing, the call fails or the returned text is
        // blank.
        string name = "NVIDIA GPU";
        GetName? getName = Export<GetName>(library, "nvmlDeviceGetName");
        if (getName is not null)
        {
            // Fixed 96-byte buffer; its length is passed so the native call knows the limit.
            var buffer = new byte[96];
            if (getName(device, buffer, (uint)buffer.Length) == Success)
            {
                // The text ends at the first zero byte; with no zero byte, the whole buffer is
                // decoded.
                int terminator = Array.IndexOf(buffer, (byte)0);
                string text = Encoding.UTF8.GetString(
                    buffer.AsSpan(0, terminator >= 0 ? terminator : buffer.Length));
                if (!string.IsNullOrWhiteSpace(text))
                {
                    name = text;
                }
            }
        }

        // Each metric is read on its own, so a missing export or a failing call leaves only that
        // field null.
        uint? temperature = null;
        GetTemperature? getTemperature = Export<GetTemperature>(
            library, "nvmlDeviceGetTemperature");
        if (getTemperature is not null &&
            getTemperature(device, 0, out uint gpuTemperature) == Success)
        {
            temperature = gpuTemperature;
        }

        uint? load = null;
        GetUtilization? getUtilization = Export<GetUtilization>(
            library, "nvmlDeviceGetUtilizationRates");
        if (getUtilization is not null &&
            getUtilization(device, out Utilization utilization) == Success)
        {
            load = utilization.Gpu;
        }

        ulong? used = null, total = null;
        GetMemory? getMemory = Export<GetMemory>(library, "nvmlDeviceGetMemoryInfo");
        if (getMemory is not null && getMemory(device, out MemoryInfo memory) == Success)
        {
            used = memory.Used;
            total = memory.Total;
        }

        // Power and fan share one signature and go through ReadUnsigned; power arrives in
        // milliwatts, as the snapshot field records it.
        uint? power = ReadUnsigned(library, "nvmlDeviceGetPowerUsage", device);
        uint? fan = ReadUnsigned(library, "nvmlDeviceGetFanSpeed", device);
        // Clock type 0 fills the core value and type 2 the memory value, and MapSnapshot labels
        // them that way.
        uint? core = ReadClock(library, device, type: 0);
        uint? memoryClock = ReadClock(library, device, type: 2);
        return new NvmlGpuSnapshot(
            index, name, temperature, load, used, total,
            power, fan, core, memoryClock);
    }

    private static uint? ReadUnsigned(nint library, string export, nint device)
    {
        GetUnsigned? function = Export<GetUnsigned>(library, export);
        return function is not null && function(device, out uint value) == Success
            ? value : null;
    }

    private static uint? ReadClock(nint library, nint device, uint type)
    {
        GetClock? function = Export<GetClock>(library, "nvmlDeviceGetClockInfo");
        return function is not null && function(device, type, out uint value) == Success
            ? value : null;
    }

    /// <summary>
    /// Resolves an export by name and wraps it in a delegate of type T; it returns null when the
    /// library lacks the export, which every caller treats as no value.
    /// </summary>
    private static T? Export<T>(nint library, string name) where T : Delegate
    {
        return NativeLibrary.TryGetExport(library, name, out nint address)
            ? Marshal.GetDelegateForFunctionPointer<T>(address) : null;
    }

    /// <summary>Maps an immutable snapshot without P/Invoke; directly testable.</summary>
    public static IReadOnlyList<HardwareSensorReading> MapSnapshot(
        NvmlGpuSnapshot snapshot)
    {
        // Ids take the form gpu.{index}.{suffix}, for example gpu.0.temp, so readings from
        // different devices stay distinct.
        var result = new List<HardwareSensorReading>();
        string prefix = $"gpu.{snapshot.Index}";
        Add("temp", "GPU", HardwareSensorKind.Temperature, snapshot.TemperatureC,
            "°C", 0, 150, 75, 88);
        Add("load", "GPU", HardwareSensorKind.Load, snapshot.LoadPercent,
            "%", 0, 100, 80, 95);
        // VRAM is reported as a percentage only when both sizes are known, the total is non-zero
        // and used does not exceed it: 4 GiB used of 8 GiB gives 50.
        if (snapshot.MemoryUsedBytes is { } used && snapshot.MemoryTotalBytes is { } total &&
            total > 0 && used <= total)
        {
            Add("memory", "VRAM", HardwareSensorKind.Memory, used * 100.0 / total,
                "%", 0, 100, 85, 95);
        }
        // Milliwatts become watts: 250000 gives 250.0, which is inside 0 to 1000, while 1200000
        // gives 1200 and is dropped by Add.
        Add("power", "Güç", HardwareSensorKind.Power,
            snapshot.PowerMilliwatts is null ? null : snapshot.PowerMilliwatts.Value / 1000.0,
            "W", 0, 1000);
        Add("fan", "Fan", HardwareSensorKind.Fan, snapshot.FanPercent,
            "%", 0, 100);
        // Power, fan and clocks pass no warm or critical thresholds, so those stay null on their
        // readings.
        Add("clock.core", "Çekirdek hızı", HardwareSensorKind.Clock,
            snapshot.CoreClockMhz, "MHz", 0, 10000);
        Add("clock.memory", "Bellek hızı", HardwareSensorKind.Clock,
            snapshot.MemoryClockMhz, "MHz", 0, 30000);
        return result;

        // Local helper that captures result, prefix and snapshot; each call adds at most one
        // reading.
        void Add(string suffix, string label, HardwareSensorKind kind, double? value,
            string unit, double min, double max, double? warm = null,
            double? critical = null)
        {
            // Null, NaN, infinite and out-of-range values are skipped, not clamped: a temperature
            // of 200 is above 150 and yields no reading.
            if (value is not { } reading || !double.IsFinite(reading) ||
                reading < min || reading > max)
            {
                return;
            }

            // Every reading carries the snapshot's device name and a Source of NVIDIA NVML, set
            // through a with-expression.
            result.Add(HardwareSensorReading.Available(
                prefix + "." + suffix, snapshot.Name, label, kind, reading, unit,
                warm, critical) with { Source = "NVIDIA NVML" });
        }
    }


    /// <summary>
    /// Cdecl delegates matching the native signatures; each returns an NVML status code that the
    /// callers compare with Success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Init();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Shutdown();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetCount(out uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetHandle(uint index, out nint device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetName(nint device, [Out] byte[] name, uint length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetTemperature(nint device, uint sensorType, out uint temperature);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetUnsigned(nint device, out uint value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetClock(nint device, uint clockType, out uint clock);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetUtilization(nint device, out Utilization utilization);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetMemory(nint device, out MemoryInfo memory);
    /// <summary>
    /// These structs are filled by the native call in declaration order, so reordering their fields
    /// would misread the values.
    /// </summary>
    private struct Utilization { public uint Gpu; public uint Memory; }
    private struct MemoryInfo { public ulong Total; public ulong Free; public ulong Used; }
}
