/*
 * Decides which sensor readings to show for a search query and for the important-only and
 * hide-zero filters. A blank query applies the filters and always keeps selected readings. A
 * non-blank query ignores the filters and matches localized names or the id.
 */
using Zenrevio.Application.Localization;
using Zenrevio.Domain.Models;

namespace Zenrevio.App.ViewModels;

/// <summary>Contextual matching that also searches the current localized hardware text.</summary>
public static class SensorSearch
{
    private static readonly string[] PrimaryTemperatureNames =
        ["Package", "Core (Max)", "Hot Spot", "Composite", "GPU Core", "Temperature"];
    private static readonly string[] PrimaryNames =
        ["Total", "GPU Core", "GPU Memory", "Used Space", "Package", "Memory"];

    public static bool IsImportant(HardwareSensorReading reading)
    {
        // Readings whose id lacks the "lhm." prefix, and any warning or critical reading, are
        // always important; the rest depend on kind and name.
        if (!reading.Id.StartsWith("lhm.", StringComparison.Ordinal) ||
            reading.Severity is SensorSeverity.Warning or SensorSeverity.Critical)
        {
            return true;
        }
        return reading.Kind switch
        {
            HardwareSensorKind.Temperature => PrimaryTemperatureNames.Any(
                name => reading.Name.Contains(name, StringComparison.OrdinalIgnoreCase)),
            HardwareSensorKind.Fan => true,
            HardwareSensorKind.Load or HardwareSensorKind.Storage or HardwareSensorKind.Power =>
                PrimaryNames.Any(name => reading.Name.Contains(
                    name, StringComparison.OrdinalIgnoreCase)),
            _ => false
        };
    }

    public static bool Matches(
        HardwareSensorReading reading,
        string query,
        bool hideZeroReadings = false,
        bool selected = false,
        bool importantOnly = false)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            // Selection bypasses both filters, and unavailable readings are never hidden as zero.
            return (!importantOnly || selected || IsImportant(reading))
                   && (!hideZeroReadings || selected || !reading.IsAvailable
                       || reading.Value != 0);
        }
        string needle = Fold(query.Trim());
        return Fold(SensorText.Get(reading.HardwareName)).Contains(needle, StringComparison.Ordinal)
               || Fold(SensorText.Get(reading.Name)).Contains(needle, StringComparison.Ordinal)
               || Fold(reading.Id).Contains(needle, StringComparison.Ordinal);
    }

    private static string Fold(string value) =>
        value.Replace('ı', 'i').Replace('İ', 'I').ToUpperInvariant();
}
