/*
 * Represents one entry in the theme picker. The palette colours are copied once at construction,
 * while Name is resolved through localization on each read. Any change notification from the
 * localization service raises Name again, so the label follows language switches.
 */
using Zenrevio.App.Services;
using Zenrevio.Application.Theming;
using Zenrevio.Domain.Models;

namespace Zenrevio.App.ViewModels;

/// <summary>Ayarlarda görünen tema seçeneklerinden biri.</summary>
public sealed class ThemeOptionViewModel : ObservableObject
{
    private readonly LocalizationService localization;
    private bool isSelected;

    public ThemeOptionViewModel(
        SelectableTheme definition,
        ThemePalette palette,
        AppTheme selectedTheme,
        LocalizationService localization)
    {
        Definition = definition;
        this.localization = localization;
        // Selection is set once from the theme that was active at construction. After that, only
        // the IsSelected setter changes it.
        isSelected = definition.Theme == selectedTheme;
        WindowBackground = palette.WindowBackground;
        Surface = palette.Surface;
        Accent = palette.Accent;
        AccentSoft = palette.AccentSoft;
        localization.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Name));
    }

    public SelectableTheme Definition { get; }
    public AppTheme Theme => Definition.Theme;
    public string Name => localization[Definition.NameKey];
    public string WindowBackground { get; }
    public string Surface { get; }
    public string Accent { get; }
    public string AccentSoft { get; }
    public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
}
