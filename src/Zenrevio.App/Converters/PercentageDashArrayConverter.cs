/*
 * Converts a 0–100 percentage into a two-entry stroke dash array: a dash and a gap that together
 * span the circumference given as the converter parameter, or 36 when the parameter is missing or
 * not a number.
 */
using System.Globalization;

using System.Windows.Data;

using System.Windows.Media;

namespace Zenrevio.App.Converters;

public sealed class PercentageDashArrayConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        var percentage = value is double number && double.IsFinite(number)
            ? Math.Clamp(number, 0, 100)
            : 0;
        var circumference = double.TryParse(
            parameter?.ToString(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsedCircumference)
            ? Math.Max(1, parsedCircumference)
            : 36;
        // Example: 25 with circumference 36 gives dash 9 and gap 27; at 0 or 100, the zero-length
        // entry is raised to 0.01.
        var dash = circumference * percentage / 100;
        return new DoubleCollection
        {
            Math.Max(0.01, dash),
            Math.Max(0.01, circumference - dash)
        };
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();
}
