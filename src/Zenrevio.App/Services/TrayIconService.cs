/*
 * Puts the program's icon in the notification area with a localized Open/Exit menu. While
 * RunInBackground is set, it keeps a close of the main window from ending the program. Initialize
 * must run with the main window first: it hooks the window's Closing event and language changes,
 * and ShowMainWindow does nothing before it.
 */
using System.ComponentModel;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Zenrevio.App.Services;

/// <summary>
/// The notification-area icon: Open and Exit, a double-click opens. While RunInBackground is on,
/// closing the main window hides it here instead of ending the program.
/// </summary>
public sealed class TrayIconService(LocalizationService localization, AppState state) : IDisposable
{
    private Forms.NotifyIcon? icon;
    private Forms.ToolStripMenuItem? openItem;
    private Forms.ToolStripMenuItem? exitItem;
    private Window? window;
    private bool exiting;

    public void Initialize(Window mainWindow)
    {
        window = mainWindow;
        window.Closing += OnWindowClosing;
        openItem = new Forms.ToolStripMenuItem(localization["TrayOpen"], null, (_, _) => ShowMainWindow());
        exitItem = new Forms.ToolStripMenuItem(localization["TrayExit"], null, (_, _) => Exit());
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(openItem);
        menu.Items.Add(exitItem);
        // If the icon file is missing, the system's generic application icon is used.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Zenrevio-Pastel.ico");
        icon = new Forms.NotifyIcon
        {
            Icon = File.Exists(iconPath) ? new System.Drawing.Icon(iconPath) : System.Drawing.SystemIcons.Application,
            Text = "Zenrevio",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) => ShowMainWindow();
        localization.PropertyChanged += OnLanguageChanged;
    }

    public void ShowMainWindow()
    {
        if (window is null) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    public void Dispose()
    {
        localization.PropertyChanged -= OnLanguageChanged;
        // A second call only unhooks the language handler, since icon is already null by then.
        if (icon is not null)
        {
            icon.Visible = false;
            icon.ContextMenuStrip?.Dispose();
            icon.Dispose();
            icon = null;
        }
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Exit sets exiting first, so the shutdown close is let through. RunInBackground is read
        // on each close.
        if (exiting || !state.Settings.RunInBackground) return;
        e.Cancel = true;
        window?.Hide();
    }

    private void Exit()
    {
        exiting = true;
        Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Any property change, including the empty-name notice from a culture switch, rereads both
    /// menu texts.
    /// </summary>
    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (openItem is not null) openItem.Text = localization["TrayOpen"];
        if (exitItem is not null) exitItem.Text = localization["TrayExit"];
    }
}
