/*
 * Wraps a navigation item for binding, turning its resource keys into text through the
 * localization service. Whenever the language changes, it re-raises change notices for all three
 * localized names so bound labels update without rebuilding the item.
 */
using Zenrevio.Application.Navigation;
using Zenrevio.App.Services;

namespace Zenrevio.App.ViewModels;

public sealed class NavigationItemViewModel : ObservableObject
{
    private readonly LocalizationService localization;

    public NavigationItemViewModel(NavigationItem item, LocalizationService localization)
    {
        Item = item;
        this.localization = localization;
        localization.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(GroupDisplayName));
            OnPropertyChanged(nameof(DockDisplayName));
        };
    }

    public NavigationItem Item { get; }
    public string Id => Item.Id;
    public string Glyph => Item.Glyph;
    public string DisplayName => localization[Item.ResourceKey];
    /// <summary>
    /// The health and information entries get separate dock labels from their own keys; every other
    /// item shows its normal DisplayName in the dock.
    /// </summary>
    public string DockDisplayName => Item.Id switch
    {
        "health" => localization["DockSecurity"],
        "information" => localization["DockAbout"],
        _ => DisplayName
    };
    public string GroupDisplayName => localization[Item.GroupKey];
    public int GroupOrder => Item.GroupOrder;
    /// <summary>
    /// Inverts IsAvailable so views can mark entries that cannot be opened yet.
    /// </summary>
    public bool IsComingSoon => !Item.IsAvailable;
}
