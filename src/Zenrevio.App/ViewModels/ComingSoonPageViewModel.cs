/*
 * Page model that holds only a localized title and a glyph string fixed at construction.
 */
using Zenrevio.App.Services;

namespace Zenrevio.App.ViewModels;

/// <summary>Placeholder page model.</summary>
public sealed class ComingSoonPageViewModel : PageViewModel
{
    public ComingSoonPageViewModel(LocalizationService localization, string titleKey, string glyph)
        : base(localization, titleKey)
    {
        Glyph = glyph;
    }

    public string Glyph { get; }
}
