/*
 * Turns a flat set of sensor readings into one summary card per piece of hardware. Readings that
 * are not available are dropped and the rest are grouped by hardware name. Each group gets up to
 * five lines: temperature, load, power, clock and fan. Prefer picks a reading by name priority,
 * and Add formats its value with the unit and skips readings that have no value. The text delegate
 * supplies both the line labels and the card title, and a card is kept only when it has at least
 * two lines.
 */
using System.Globalization;
using Zenrevio.Domain.Models;

namespace Zenrevio.App.ViewModels;

/// <summary>En önemli okumaları özet kart diline çevirir.</summary>
public static class SensorSummary
{
    public static IReadOnlyList<SensorSummaryCard> Build(
        IEnumerable<HardwareSensorReading> readings,
        Func<string, string> text)
    {
        List<SensorSummaryCard> cards = [];

        foreach (IGrouping<string, HardwareSensorReading> hardware in
                 readings.Where(item => item.IsAvailable)
                     .GroupBy(item => item.HardwareName))
        {
            List<SensorSummaryLine> lines = [];
            // Takes the hottest of all temperature sensors for this hardware. MaxBy returns null
            // on an empty group, and Add then skips the line.
            Add(lines, text("SummaryTemperature"),
                hardware.Where(item => item.Kind == HardwareSensorKind.Temperature)
                    .MaxBy(item => item.Value), "0.#");
            // Only percent loads count, and the names are tried in order. With "CPU Total" at 40
            // and "Core #1" at 90, the result is 40 from "CPU Total", not the higher value.
            Add(lines, text("SummaryLoad"),
                Prefer(hardware.Where(item => item.Kind == HardwareSensorKind.Load
                                              && item.Unit == "%"),
                    "Total", "GPU Core", "Core"),
                "0");
            Add(lines, text("SummaryPower"),
                Prefer(hardware.Where(item => item.Kind == HardwareSensorKind.Power
                                              && item.Unit == "W"),
                    "Package", "Total", "GPU Core"), "0.#");

            List<HardwareSensorReading> clocks =
                hardware.Where(item => item.Kind == HardwareSensorKind.Clock).ToList();
            // Clocks whose name contains "Core" win when there are any, and all clocks are the
            // fallback. With "Core #1" at 4200 and "Bus Speed" at 100, 4200 is shown.
            List<HardwareSensorReading> coreClocks =
                clocks.Where(item => item.Name.Contains(
                    "Core", StringComparison.OrdinalIgnoreCase)).ToList();
            Add(lines, text("SummaryClock"),
                (coreClocks.Count > 0 ? coreClocks : clocks).MaxBy(item => item.Value), "0");
            // Fans that report zero or no value are left out, so a stopped fan never becomes the
            // shown reading.
            Add(lines, text("SummaryFan"),
                hardware.Where(item => item.Kind == HardwareSensorKind.Fan && item.Value > 0)
                    .MaxBy(item => item.Value), "0");

            // A group that yields only one line produces no card at all.
            if (lines.Count >= 2)
            {
                cards.Add(new SensorSummaryCard(text(hardware.Key), lines));
            }
        }

        return cards;
    }

    /// <summary>
    /// Materialised once because the list is scanned again for every preferred name. The first
    /// case-insensitive substring match in the order of names wins. Failing that, the highest value
    /// wins, and an empty source gives null.
    /// </summary>
    private static HardwareSensorReading? Prefer(
        IEnumerable<HardwareSensorReading> source,
        params string[] names)
    {
        List<HardwareSensorReading> items = source.ToList();
        foreach (string name in names)
        {
            HardwareSensorReading? match = items.FirstOrDefault(item =>
                item.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        return items.MaxBy(item => item.Value);
    }

    private static void Add(
        List<SensorSummaryLine> lines,
        string label,
        HardwareSensorReading? reading,
        string format)
    {
        // Skips a null reading as well as a reading whose value is null. With format "0.#", 65.24
        // becomes "65.2", followed by a space and the reading's unit, using the current culture's
        // decimal separator.
        if (reading?.Value is { } value)
        {
            lines.Add(new SensorSummaryLine(label,
                value.ToString(format, CultureInfo.CurrentCulture) + " " + reading.Unit));
        }
    }
}
