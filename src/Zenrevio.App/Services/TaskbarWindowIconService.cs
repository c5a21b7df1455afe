/*
 * Sets a WPF window's small and large title-bar and taskbar icons from 16- and 32-pixel images
 * loaded from an .ico file in the Assets folder. Apply only records the window and subscribes to
 * SourceInitialized, because the native handle needed for WM_SETICON exists only from that event
 * on. The handler keeps both icons in fields so their handles stay valid while the window uses
 * them, and Dispose unsubscribes and frees them. On non-Windows platforms, or when the icon file
 * is missing, the window is left unchanged.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Zenrevio.App.Services;

public sealed class TaskbarWindowIconService : IDisposable
{
    /// <summary>
    /// WM_SETICON; a wParam of 0 selects the small icon and 1 the big one.
    /// </summary>
    private const int WmSetIcon = 0x0080;
    private const int IconSmall = 0;
    private const int IconBig = 1;
    private Window? window;
    private Icon? smallIcon;
    private Icon? bigIcon;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint windowHandle, int message, nint parameter, nint value);

    public void Apply(Window target)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        window = target;
        target.SourceInitialized += OnSourceInitialized;
    }

    public void Dispose()
    {
        if (window is not null)
        {
            window.SourceInitialized -= OnSourceInitialized;
            window = null;
        }

        smallIcon?.Dispose();
        bigIcon?.Dispose();
        smallIcon = null;
        bigIcon = null;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is not Window target)
        {
            return;
        }

        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Zenrevio-Pastel.ico");
        if (!File.Exists(iconPath))
        {
            return;
        }

        try
        {
            // The icons are not disposed after sending, since the window keeps drawing with these
            // handles.
            smallIcon = new Icon(iconPath, 16, 16);
            bigIcon = new Icon(iconPath, 32, 32);
            var handle = new WindowInteropHelper(target).Handle;
            SendMessage(handle, WmSetIcon, IconSmall, smallIcon.Handle);
            SendMessage(handle, WmSetIcon, IconBig, bigIcon.Handle);
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or IOException)
        {
            // After a load or interop failure, any icon already created is freed and both fields
            // are reset, so Dispose finds nothing left to release.
            smallIcon?.Dispose();
            bigIcon?.Dispose();
            smallIcon = null;
            bigIcon = null;
        }
    }
}
