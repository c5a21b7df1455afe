using Zenrevio.Domain.Models;

namespace Zenrevio.Application.Theming;

/// <summary>The colours of one theme as #RRGGBB, written by the App as brushes.</summary>
public sealed record ThemePalette(
    string WindowBackground,
    string Surface,
    string SurfaceElevated,
    string Border,
    string PrimaryText,
    string SecondaryText,
    string Accent,
    string AccentText,
    string AccentSoft,
    string Success,
    string Warning,
    string Error);

/// <summary>A theme the user can pick; NameKey is its localization key.</summary>
public sealed record SelectableTheme(AppTheme Theme, string NameKey, bool IsDark);
