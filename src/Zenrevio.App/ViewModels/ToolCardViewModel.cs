/*
 * Wraps one Windows tool definition for display, resolving its title, description and category
 * through the localization service on every read. A language change re-raises notices for those
 * three properties, so cards and the category-and-title sort that uses them refresh in place.
 */
using Zenrevio.App.Services;

namespace Zenrevio.App.ViewModels;

public sealed class ToolCardViewModel : ObservableObject
{
    private readonly LocalizationService localization;

    public ToolCardViewModel(WindowsToolDefinition definition, LocalizationService localization)
    {
        Definition = definition;
        this.localization = localization;
        // Only notices are raised here; the new text is read fresh from the localization service
        // when the binding asks again.
        localization.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(Category));
        };
    }

    public WindowsToolDefinition Definition { get; }
    public string Id => Definition.Id;
    public string Glyph => Definition.Glyph;
    public string Title => localization[Definition.TitleKey];
    public string Description => localization[Definition.DescriptionKey];
    public string Category => localization[Definition.CategoryKey];
}
