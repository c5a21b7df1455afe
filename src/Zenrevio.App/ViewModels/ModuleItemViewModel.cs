namespace Zenrevio.App.ViewModels;

/// <summary>
/// ViewModel for a single module (tweak) item displayed in module lists.
/// </summary>
/// <param name="Id">Unique identifier of the module.</param>
/// <param name="Title">Display name of the module.</param>
/// <param name="Detail">One-line description of what the module does.</param>
/// <param name="Status">Current status text of the module.</param>
/// <param name="CanAct">Whether the Apply action is available.</param>
/// <param name="CanUndo">Whether the Undo action is available.</param>
/// <param name="IconPath">Path to the module icon.</param>
/// <param name="LocationPath">Filesystem path where this module configuration or binary is located.</param>
/// <param name="CanOpen">Whether the item can be opened.</param>
/// <param name="CanOpenLocation">Whether the location path can be opened.</param>
/// <param name="IsMissingDriver">Whether this module represents a missing driver.</param>
/// <param name="OfficialDriverSource">Optional URI to the official driver download page.</param>
/// <param name="Category">Optional category key for grouping.</param>
/// <param name="IsOn">Current toggle state for the inline switch.</param>
/// <param name="Badge">Optional short label shown as a pill badge.</param>
public sealed record ModuleItemViewModel(
    string Id,
    string Title,
    string Detail,
    string Status,
    bool CanAct = true,
    bool CanUndo = true,
    string? IconPath = null,
    string? LocationPath = null,
    bool CanOpen = false,
    bool CanOpenLocation = false,
    bool IsMissingDriver = false,
    System.Uri? OfficialDriverSource = null,
    string? Category = null,
    bool IsOn = false,
    string? Badge = null)
{
    /// <summary>
    /// Whether the on/off toggle is enabled: Undo availability when on, Apply availability when off.
    /// </summary>
    public bool CanToggle => IsOn ? CanUndo : CanAct;

    /// <summary>
    /// Whether a badge pill should be rendered.
    /// </summary>
    public bool HasBadge => !string.IsNullOrEmpty(Badge);

    /// <summary>
    /// Visibility for the open official source button, visible only if OfficialDriverSource is not null.
    /// </summary>
    public System.Windows.Visibility OfficialDriverSourceVisibility =>
        OfficialDriverSource != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
}
