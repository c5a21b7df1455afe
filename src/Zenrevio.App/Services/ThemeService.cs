/*
 * Builds a palette for the requested theme and accent and writes its colors into the
 * application-wide resource dictionary as frozen SolidColorBrushes under fixed keys. Controls that
 * bind those keys through DynamicResource then pick up the new colors. Two chart brushes are
 * chosen outside the palette, picking a lighter or a deeper shade from the perceived brightness of
 * the surface color. Apply needs Application.Current to be set, and Dispose has no state to
 * release.
 */
using System.Windows;
using System.Windows.Media;
using Zenrevio.Application.Theming;
using Zenrevio.Domain.Models;
using WpfApplication = System.Windows.Application;

namespace Zenrevio.App.Services;

public sealed class ThemeService : IDisposable
{
    public void Apply(AppTheme requestedTheme, string accent)
    {
        ApplyPalette(requestedTheme, accent);
    }

    public void Dispose()
    {
    }

    private static void ApplyPalette(AppTheme theme, string accent)
    {
        // Palette entries are color strings parsed by ColorConverter; one that can't be parsed
        // throws partway through, after the earlier keys have already been replaced.
        var palette = ThemePaletteFactory.Create(theme, accent);
        var resources = WpfApplication.Current.Resources;
        resources["WindowBackgroundBrush"] = Brush(palette.WindowBackground);
        resources["SurfaceBrush"] = Brush(palette.Surface);
        resources["SurfaceElevatedBrush"] = Brush(palette.SurfaceElevated);
        resources["BorderBrush"] = Brush(palette.Border);
        resources["PrimaryTextBrush"] = Brush(palette.PrimaryText);
        resources["SecondaryTextBrush"] = Brush(palette.SecondaryText);
        resources["AccentBrush"] = Brush(palette.Accent);
        resources["AccentTextBrush"] = Brush(palette.AccentText);
        resources["AccentSoftBrush"] = Brush(palette.AccentSoft);
        resources["SuccessBrush"] = Brush(palette.Success);
        resources["WarningBrush"] = Brush(palette.Warning);
        resources["ErrorBrush"] = Brush(palette.Error);
        // The surface color alone decides which chart shades are used, whatever the theme enum
        // says.
        var isDark = IsDark(palette.Surface);
        // Dark surfaces get the lighter shades and light surfaces the deeper ones.
        resources["ChartCpuBrush"] = Brush(isDark ? "#8F6CF2" : "#7650E0");
        resources["ChartMemoryBrush"] = Brush(isDark ? "#CC7322" : "#B85F14");
    }

    private static bool IsDark(string hex)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        // Weighted luma; the weights sum to 1, so a gray such as #202020 gives 32 and counts as
        // dark, while #F5F5F5 gives 245 and counts as light. Alpha is ignored.
        return (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B) < 128;
    }

    private static SolidColorBrush Brush(string value)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        // Freezing makes the brush immutable and usable from any thread, and WPF no longer tracks
        // changes on it.
        brush.Freeze();
        return brush;
    }
}
