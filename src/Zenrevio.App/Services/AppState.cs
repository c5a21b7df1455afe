/*
 * Holds the current user settings in memory, starting from the defaults, and raises
 * SettingsChanged after each replacement.
 */
using Zenrevio.Domain.Models;

namespace Zenrevio.App.Services;

public sealed class AppState
{
    public UserSettings Settings { get; private set; } = UserSettings.Default;
    public event EventHandler SettingsChanged;

    public void Update(UserSettings settings)
    {
        // Replaced wholesale and announced even when the new value equals the old one.
        Settings = settings;
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}
