/*
 * Reads an optional --parent-pid argument, resolves it to a Process and passes it to the widget
 * window, which then runs inside a WPF Application. If that id no longer exists, the program ends
 * before any window opens. A missing or non-numeric value leaves the parent null.
 */
using System.Diagnostics;
using System.Globalization;

namespace Zenrevio.SensorWidget;

/// <summary>Started by TaskbarSensorWidgetService with <c>--parent-pid &lt;pid&gt;</c>; ends with that process.</summary>
public static class Program
{
    /// <summary>
    /// WPF windows need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        int index = Array.IndexOf(args, "--parent-pid");
        Process? parent = null;
        // NumberStyles.None accepts digits only, so "-5" or " 12" fails and the widget runs
        // without a parent.
        if (index >= 0 && index + 1 < args.Length
            && int.TryParse(args[index + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int parentId))
        {
            try
            {
                parent = Process.GetProcessById(parentId);
            }
            catch (ArgumentException)
            {
                return; // The program is already gone.
            }
        }

        // Shows the window and blocks until the application shuts down.
        new System.Windows.Application().Run(new SensorWidgetWindow(parent));
    }
}
