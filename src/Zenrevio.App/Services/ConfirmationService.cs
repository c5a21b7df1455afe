using Zenrevio.App.Views;

namespace Zenrevio.App.Services;

/// <summary>Asks the user through the program's own dialog, with OK and Cancel.</summary>
public sealed class ConfirmationService(LocalizationService localization) : IConfirmationService
{
    /// <summary>
    /// Closing the dialog without choosing gives null, which counts as a refusal.
    /// </summary>
    public bool Confirm(string title, string message) =>
        new ZenrevioDialog(localization, title, message, showCancel: true).ShowDialog() == true;
}
