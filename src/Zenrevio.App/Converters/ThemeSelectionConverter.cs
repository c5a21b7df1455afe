/*
 * Reports whether the first two bound values match as strings, ignoring case, and never pushes
 * values back to the sources.
 */
using System.Globalization;

using System.Linq;

using System.Windows.Data;

namespace Zenrevio.App.Converters;

public sealed class ThemeSelectionConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        if (values.Length < 2)
        {
            return false;
        }

        // Two null values count as equal, and any values after the second are ignored.
        return string.Equals(
            values[0]?.ToString(),
            values[1]?.ToString(),
            StringComparison.OrdinalIgnoreCase);
    }

    public object?[] ConvertBack(
        object value,
        Type[] targetTypes,
        object? parameter,
        CultureInfo culture) => targetTypes.Select(_ => System.Windows.Data.Binding.DoNothing).ToArray();
}
