/*
 * Turns a theme choice and the user's accent into a full palette of #RRGGBB strings. Create looks
 * up the theme's fixed surface and text colours and then picks an accent. From that accent it
 * derives the accent text colour, by comparing its contrast against black and white, and a soft
 * accent, by blending it over the surface. Contrast, Luminance and Blend all parse through
 * TryParse, which yields 0 (black) for anything that is not # followed by six hex digits. The
 * status colours depend only on whether the theme is dark.
 */
using System.Globalization;
using Zenrevio.Domain.Models;

namespace Zenrevio.Application.Theming;

public static class ThemePaletteFactory
{
    /// <summary>
    /// Used when a neutral theme meets a missing or malformed user accent.
    /// </summary>
    private const string DefaultAccent = "#78A99A";

    // Background, surface, elevated surface, border, primary and secondary text, and the theme's own accent
    // (null: the neutral themes take the user's accent).
    private static readonly Dictionary<AppTheme, (bool IsDark, string[] Colours, string? Accent)> Themes = new()
    {
        [AppTheme.Light] = (false, ["#F3F4F6", "#FFFFFF", "#F9FAFB", "#D8DCE2", "#1B1F24", "#596170"], null),
        [AppTheme.Dark] = (true, ["#121316", "#1B1D21", "#24272C", "#33373D", "#EDEFF2", "#A4AAB3"], null),
        [AppTheme.Graphite] = (true, ["#1C1E21", "#26292D", "#303338", "#3D4148", "#ECEEF1", "#A9AFB8"], null),
        [AppTheme.Sage] = (false, ["#EEF3F0", "#F8FBF9", "#FFFFFF", "#CFDCD5", "#1C2622", "#55635C"], "#4E8A76"),
        [AppTheme.Ocean] = (false, ["#ECF2F7", "#F7FAFD", "#FFFFFF", "#CBD9E5", "#18222C", "#516170"], "#2F74B5"),
        [AppTheme.Violet] = (false, ["#F1EEF8", "#FAF8FD", "#FFFFFF", "#DAD2EA", "#221C2E", "#5E566E"], "#7650E0"),
        [AppTheme.Rose] = (false, ["#F8EEF1", "#FDF8F9", "#FFFFFF", "#EAD2DA", "#2C1C22", "#6E5660"], "#C2456E"),
        [AppTheme.DarkSage] = (true, ["#141A17", "#1C2420", "#252E2A", "#33403A", "#E6EEEA", "#A2B2AA"], "#78A99A"),
        [AppTheme.DarkOcean] = (true, ["#111821", "#18212C", "#212C38", "#2E3B4A", "#E4ECF4", "#9FB0C2"], "#5B9BD5"),
        [AppTheme.DarkViolet] = (true, ["#16131F", "#1E1A2A", "#282336", "#383048", "#ECE8F6", "#ADA4C2"], "#8F6CF2"),
        [AppTheme.DarkRose] = (true, ["#1D1317", "#271A20", "#32232A", "#45303A", "#F4E8EC", "#C2A4B0"], "#E0708F"),
        [AppTheme.Sand] = (false, ["#F5F0E6", "#FBF8F1", "#FFFFFF", "#E2D8C4", "#2A241A", "#665C4C"], "#B07A2A"),
        [AppTheme.Ice] = (false, ["#EEF5F8", "#F8FCFD", "#FFFFFF", "#CFE0E7", "#16252C", "#4E6570"], "#2A8FB0"),
        [AppTheme.Midnight] = (true, ["#0D1220", "#141B2D", "#1C2539", "#2A3550", "#E3E8F5", "#9CA7C2"], "#6C8CFF"),
        [AppTheme.Ember] = (true, ["#1A1210", "#241917", "#2F2220", "#45302B", "#F5E9E4", "#C4A79E"], "#E0793A"),
        [AppTheme.Amoled] = (true, ["#000000", "#000000", "#121212", "#262626", "#F2F2F2", "#A6A6A6"], null),
    };

    /// <summary>Every theme but System, which has no colours of its own.</summary>
    public static IReadOnlyList<SelectableTheme> SelectableThemes { get; } = Themes
        .Select(pair => new SelectableTheme(pair.Key, "Theme" + pair.Key, pair.Value.IsDark))
        .ToArray();

    /// <summary>The theme whose palette is shown: System and unknown values fall back to Light.</summary>
    public static AppTheme Normalize(AppTheme theme) => Themes.ContainsKey(theme) ? theme : AppTheme.Light;

    public static ThemePalette Create(AppTheme theme, string? accent)
    {
        // Normalize runs first, so System and any value not in the table read as Light instead of
        // throwing KeyNotFoundException.
        var (isDark, colours, ownAccent) = Themes[Normalize(theme)];
        // A theme's own accent wins over the user's. A user accent must pass TryParse and is
        // upper-cased, so "#2f74b5" becomes "#2F74B5", while "blue" or "#12345" falls back to
        // DefaultAccent.
        var accentColour = ownAccent ?? (TryParse(accent, out _) ? accent!.ToUpperInvariant() : DefaultAccent);
        // Accent text is whichever of black or white contrasts more, with ties going to black: for
        // "#FFFFFF", black gives 21 and white gives 1, so the text is black. The soft accent is
        // 20% accent over the surface colour.
        return new ThemePalette(
            colours[0],
            colours[1],
            colours[2],
            colours[3],
            colours[4],
            colours[5],
            accentColour,
            Contrast(accentColour, "#000000") >= Contrast(accentColour, "#FFFFFF") ? "#000000" : "#FFFFFF",
            Blend(accentColour, colours[1], 0.2),
            isDark ? "#5CC489" : "#2A7247",
            isDark ? "#E0A040" : "#8F5100",
            isDark ? "#F0706A" : "#B0352A");
    }

    // WCAG contrast ratio of two #RRGGBB colours (1 to 21).
    private static double Contrast(string first, string second)
    {
        var a = Luminance(first);
        var b = Luminance(second);
        // The +0.05 keeps the ratio finite for pure black: black against white gives (1 + 0.05) /
        // (0 + 0.05) = 21.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    private static double Luminance(string hex)
    {
        // A malformed input leaves rgb at 0, so it measures as black.
        TryParse(hex, out var rgb);
        static double Channel(int value)
        {
            var c = value / 255.0;
            // This is sRGB linearisation: small values scale linearly and the rest follow the 2.4
            // power curve, so 255 gives 1.0 and 0 gives 0.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        // The red shift needs no mask because a parsed value holds at most six hex digits.
        return (0.2126 * Channel(rgb >> 16)) + (0.7152 * Channel((rgb >> 8) & 0xFF)) + (0.0722 * Channel(rgb & 0xFF));
    }

    private static string Blend(string foreground, string background, double amount)
    {
        TryParse(foreground, out var top);
        TryParse(background, out var bottom);
        // Each channel is amount × top + (1 − amount) × bottom, rounded; with 0.2, a top of 255
        // over a bottom of 0 gives 51, written as 33.
        int Mix(int shift) => (int)Math.Round((((top >> shift) & 0xFF) * amount) + (((bottom >> shift) & 0xFF) * (1 - amount)));
        // X2 writes two upper-case digits per channel, so the result keeps the #RRGGBB form
        // TryParse accepts.
        return $"#{Mix(16):X2}{Mix(8):X2}{Mix(0):X2}";
    }

    private static bool TryParse(string? hex, out int rgb)
    {
        rgb = 0;
        // Only # plus exactly six hex digits passes; AllowHexSpecifier admits no sign, prefix or
        // whitespace, so rgb lies between 0 and 0xFFFFFF.
        return hex is { Length: 7 } && hex[0] == '#'
            && int.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb);
    }
}
