using System.Globalization;
using Zenrevio.Application.Theming;
using Zenrevio.Domain.Models;

namespace Zenrevio.Tests.Theming;

public sealed class ThemePaletteFactoryTests
{
    public static TheoryData<AppTheme> AllThemes() => new(Enum.GetValues<AppTheme>());

    [Theory]
    [MemberData(nameof(AllThemes))]
    public void EveryThemeHasAFullReadablePalette(AppTheme theme)
    {
        var palette = ThemePaletteFactory.Create(theme, "#78A99A");

        string[] colours =
        [
            palette.WindowBackground, palette.Surface, palette.SurfaceElevated, palette.Border,
            palette.PrimaryText, palette.SecondaryText, palette.Accent, palette.AccentText,
            palette.AccentSoft, palette.Success, palette.Warning, palette.Error
        ];
        Assert.All(colours, colour => Assert.Matches("^#[0-9A-F]{6}$", colour));
        foreach (var background in new[] { palette.WindowBackground, palette.Surface, palette.SurfaceElevated, palette.AccentSoft })
        {
            AssertReadable(palette.PrimaryText, background, 7);
            AssertReadable(palette.SecondaryText, background, 4.5);
        }

        foreach (var state in new[] { palette.Success, palette.Warning, palette.Error })
        {
            AssertReadable(state, palette.Surface, 4.5);
            AssertReadable(state, palette.WindowBackground, 4.5);
        }

        AssertReadable(palette.AccentText, palette.Accent, 4.5);
        var shown = ThemePaletteFactory.SelectableThemes.Single(option => option.Theme == ThemePaletteFactory.Normalize(theme));
        Assert.Equal(shown.IsDark, Luminance(palette.Surface) < 0.2);
    }

    [Fact]
    public void EveryThemeButSystemCanBePickedOnceUnderItsOwnName()
    {
        var options = ThemePaletteFactory.SelectableThemes;

        Assert.Equal(
            Enum.GetValues<AppTheme>().Where(theme => theme != AppTheme.System).Order(),
            options.Select(option => option.Theme).Order());
        Assert.Equal(options.Count, options.Select(option => option.NameKey).Distinct().Count());
        Assert.Contains(options, option => option.Theme == ThemePaletteFactory.Normalize(AppTheme.System));
        Assert.Contains(options, option => option.Theme == ThemePaletteFactory.Normalize((AppTheme)999));
        Assert.Equal(AppTheme.Sage, ThemePaletteFactory.Normalize(AppTheme.Sage));
    }

    [Theory]
    [InlineData(AppTheme.Light, "#1e5aa8", "#1E5AA8")] // a neutral theme takes the user's accent
    [InlineData(AppTheme.Dark, "#FFF2A8", "#FFF2A8")]
    [InlineData(AppTheme.Amoled, "blue", "#78A99A")] // not a colour: the default accent
    [InlineData(AppTheme.Graphite, null, "#78A99A")]
    [InlineData(AppTheme.Ocean, "#1E5AA8", "#2F74B5")] // a tinted theme keeps its own
    public void TheUserAccentColoursOnlyTheNeutralThemesAndStaysReadable(AppTheme theme, string? accent, string expected)
    {
        var palette = ThemePaletteFactory.Create(theme, accent);

        Assert.Equal(expected, palette.Accent);
        AssertReadable(palette.AccentText, palette.Accent, 4.5);
    }

    private static void AssertReadable(string foreground, string background, double minimum)
    {
        var first = Luminance(foreground);
        var second = Luminance(background);
        var contrast = (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
        Assert.True(contrast >= minimum, $"{foreground} on {background}: {contrast:0.00} < {minimum}");
    }

    // WCAG relative luminance.
    private static double Luminance(string hex)
    {
        var rgb = int.Parse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        static double Channel(int value)
        {
            var c = (value & 0xFF) / 255.0;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        return (0.2126 * Channel(rgb >> 16)) + (0.7152 * Channel(rgb >> 8)) + (0.0722 * Channel(rgb));
    }
}
