/*
 * Maps a list of samples to a frozen PointCollection for a polyline. The x values are spread
 * evenly from 0 to 100, and y is flipped so that 100 sits at the top.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Zenrevio.App.Converters;

/// <summary>Turns 0–100 samples, oldest first, into the points of a line drawn on a 100×100 canvas.</summary>
public sealed class SeriesPointsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var points = new PointCollection();
        if (value is not IReadOnlyList<double> values || values.Count == 0)
        {
            return points;
        }

        // With 3 samples the step is 50, giving x = 0, 50, 100. A single sample has a step of 0
        // and stays at x = 0.
        var step = values.Count > 1 ? 100d / (values.Count - 1) : 0d;
        for (var index = 0; index < values.Count; index++)
        {
            // A value of 120 is clamped to 100 and drawn at y = 0.
            points.Add(new Point(index * step, 100d - Math.Clamp(values[index], 0d, 100d)));
        }

        points.Freeze();
        return points;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
