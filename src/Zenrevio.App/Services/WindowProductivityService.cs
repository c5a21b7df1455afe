/*
 * Controls whether the application's main window stays on top and rewrites clipboard text as plain
 * Unicode text. Both work on shared application and clipboard state and report failure as false
 * instead of throwing.
 */
namespace Zenrevio.App.Services;

public interface IWindowProductivityService
{
    bool IsAlwaysOnTop { get; }

    bool SetAlwaysOnTop(bool enabled);

    bool CopyClipboardAsPlainText();
}

public sealed class WindowProductivityService : IWindowProductivityService
{
    public bool IsAlwaysOnTop => System.Windows.Application.Current?.MainWindow?.Topmost ?? false;

    public bool SetAlwaysOnTop(bool enabled)
    {
        var window = System.Windows.Application.Current?.MainWindow;
        if (window is null)
        {
            return false;
        }

        window.Topmost = enabled;
        // Reads Topmost back to report whether the assignment took effect.
        return window.Topmost == enabled;
    }

    public bool CopyClipboardAsPlainText()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText())
            {
                return false;
            }

            // Reading the text and writing it back replaces the clipboard contents with that text
            // alone, dropping any other formats.
            var plainText = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText);
            System.Windows.Clipboard.SetText(plainText, System.Windows.TextDataFormat.UnicodeText);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
