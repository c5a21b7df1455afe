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
        var radius = double.TryParse(
            parameter?.ToString(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsedRadius)
            ? Math.Max(1, parsedRadius)
            : 36;
        var circumference = radius * percentage / 100;
        return new DoubleCollection
        {
            Math.Max(0.01, circumference),
            Math.Max(0.01, radius - circumference)
        };
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();
}
