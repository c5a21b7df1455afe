/*
 * Builds a message window with a title, a description and localized OK and Cancel texts, and hides
 * Cancel unless it is asked for. The window attaches to whichever other window of the application
 * is active. When there is no such window, or no application object, it centres on the screen.
 */
using System.Windows;
using Zenrevio.App.Services;

namespace Zenrevio.App.Views;

public partial class ZenrevioDialog : Window
{
    public ZenrevioDialog(LocalizationService localization, string title, string description, bool showCancel)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        DescriptionText.Text = description;
        OkButton.Content = localization["DialogOk"];
        CancelButton.Content = localization["DialogCancel"];
        CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(window => window.IsActive && !ReferenceEquals(window, this));
        if (owner is not null)
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog and makes that call return true.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
