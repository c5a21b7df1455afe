using System.Globalization;
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.SystemServices;

public sealed class SystemHealthAndSensorTests
{
    private static readonly Version Windows11 = new(10, 0, 22631);

    [Theory]
    [InlineData(100, 40, 50, false, 22631, true, "healthy", "healthy", "healthy", "healthy")]
    [InlineData(100, 10, 90, true, 22631, true, "warning", "warning", "warning", "healthy")]
    [InlineData(100, 2, 97, false, 19041, true, "critical", "critical", "healthy", "critical")]
    [InlineData(100, 50, 10, false, 22631, false, "healthy", "healthy", "healthy", "critical")]
    public void HealthChecksCarryTheIdsAndStatesThatHomeReads(
        long total, long free, int memoryLoad, bool restart, int build, bool is64Bit,
        string drive, string memory, string pending, string windows)
    {
        var checkedAt = DateTimeOffset.UtcNow;

        var results = WindowsSystemHealthService.Evaluate(total, free, memoryLoad, restart, new Version(10, 0, build), is64Bit, checkedAt);

        Assert.Equal(
            [
                new HealthCheckResult("system-drive", "HealthCheckSystemDrive", drive, checkedAt),
                new HealthCheckResult("memory", "HealthCheckMemory", memory, checkedAt),
                new HealthCheckResult("pending-restart", "HealthCheckPendingRestart", pending, checkedAt),
                new HealthCheckResult("windows-version", "HealthCheckWindowsVersion", windows, checkedAt)
            ],
            results);
    }

    [Fact]
    public void MonitorMetricsBecomeTheSensorIdsThatTheTaskbarSelects()
    {
        var readings = WindowsSafeHardwareSensorService.MapMetrics(new Dictionary<string, double>
        {
            ["cpu-used-percent"] = 97,
            ["memory-used-percent"] = 50,
            ["system-drive-used-percent"] = double.NaN,
            ["network-receive-bytes-per-second"] = 2048,
            ["network-send-bytes-per-second"] = -1,
            ["uptime-seconds"] = 10
        });

        Assert.Equal(
            [
                ("cpu.load", "İşlemci", "Toplam yük", HardwareSensorKind.Load, 97d, "%", SensorSeverity.Critical),
                ("ram.load", "Bellek", "Kullanılan bellek", HardwareSensorKind.Load, 50d, "%", SensorSeverity.Normal),
                ("net.download", "Ağ", "İndirme", HardwareSensorKind.Network, 2048d, "B/sn", SensorSeverity.Normal)
            ],
            readings.Select(reading => (reading.Id, reading.HardwareName, reading.Name, reading.Kind, reading.Value!.Value, reading.Unit, reading.Severity)));
        Assert.Equal(new UserSettings().TaskbarSensorIds, readings.Take(2).Select(reading => reading.Id));
    }

    [Theory]
    [InlineData(new[] { 0x061100 }, SecurityState.Good)]
    [InlineData(new[] { 0x061110, 0x060100 }, SecurityState.Warning)]
    [InlineData(new[] { 0x060100 }, SecurityState.Risk)]
    [InlineData(new int[0], SecurityState.Risk)]
    [InlineData(null, SecurityState.Unknown)]
    public void DecodesSecurityCenterProductStates(int[]? states, SecurityState expected)
        => Assert.Equal(expected, WindowsSecurityCheckService.ProductState(states));

    [Theory]
    [InlineData(0L, "0 B")]
    [InlineData(1023L, "1023 B")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(1073741824L, "1 GB")]
    [InlineData(5_905_580_032L, "5.5 GB")]
    public void FormatsBytesInBinaryUnits(long bytes, string expected)
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal(expected, WindowsSystemInformationService.FormatBytes(bytes));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData(22000, "Windows 11")]
    [InlineData(19045, "Windows 10")]
    public void NamesWindowsByBuild(int build, string expected)
        => Assert.Equal(expected, WindowsSystemInformationService.ResolveWindowsProductName(new Version(10, 0, build)));
}
