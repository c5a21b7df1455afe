/*
 * Shows the chosen sensor readings in a borderless, always-on-top window placed in the corner of
 * the work area next to the taskbar. A background loop keeps only the latest batch of readings
 * from the sensor service, and a dispatcher timer redraws the text from that batch on each tick.
 * Each redraw reloads settings only when the settings file's write time has changed. The window
 * closes itself on the first tick after the parent process has exited. Closing stops the timer,
 * cancels the monitor loop and disposes the parent process object.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Application.Localization;
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Persistence;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.SensorWidget;

/// <summary>Small always-on-top, non-activating window by the taskbar with the selected sensors.</summary>
public sealed class SensorWidgetWindow : Window
{
    /// <summary>
    /// Index for reading and writing the extended window style through the two imports below; the
    /// two flags are OR-ed into the value read back.
    /// </summary>
    private const int ExtendedStyleIndex = -20;
    private const nint ToolWindowStyle = 0x00000080;
    private const nint NoActivateStyle = 0x08000000;
    /// <summary>
    /// One shared brush for every label run; value runs keep the white foreground inherited from
    /// the text block.
    /// </summary>
    private static readonly Brush LabelBrush = new SolidColorBrush(Color.FromRgb(0xA9, 0xB1, 0xBE));
    /// <summary>
    /// When set, the widget lives only as long as this process; the window disposes it on close.
    /// </summary>
    private readonly Process? parent;
    private readonly ISettingsStore settingsStore = new JsonSettingsStore(AppPaths.Root);
    private readonly IHardwareSensorService sensorService = new WindowsSafeHardwareSensorService();
    private readonly IMemoryReliefService memoryRelief = new WindowsMemoryReliefService();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The interval is set from settings on every refresh, and the timer is only started after the
    /// first refresh, so ticks never run at the default interval.
    /// </summary>
    private readonly DispatcherTimer timer = new();
    private readonly TextBlock text = new()
    {
        Margin = new Thickness(10, 5, 10, 5),
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 12,
        Foreground = Brushes.White
    };
    /// <summary>
    /// Replaced as a whole by the monitor loop and only read by refreshes, so a redraw always sees
    /// one complete batch; it stays empty until the first batch arrives, which leaves the first
    /// redraw hidden.
    /// </summary>
    private IReadOnlyList<HardwareSensorReading> readings = [];
    private UserSettings settings = UserSettings.Default;
    /// <summary>
    /// Starts at the default value, so the first refresh always loads settings.
    /// </summary>
    private DateTime settingsWrittenAt;

    public SensorWidgetWindow(Process? parent)
    {
        this.parent = parent;
        Title = "Zenrevio";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x22, 0x2A));
        Content = text;
        // SizeToContent resizes the window whenever the text changes, and placement depends on the
        // actual size, so each resize moves the window back into the corner.
        SizeChanged += (_, _) => PlaceByTaskbar();
        Loaded += async (_, _) =>
        {
            // Started without awaiting so it runs alongside the refreshes; the task ends when the
            // lifetime token is cancelled.
            _ = MonitorAsync();
            await RefreshAsync();
            // Ticks begin only after the first redraw, whose refresh has already set the interval
            // from settings.
            timer.Start();
        };
        timer.Tick += async (_, _) => await RefreshAsync();
        Closed += (_, _) =>
        {
            // Stops new ticks first; cancelling then ends the monitor loop and makes a refresh
            // still awaiting the settings load return without touching the window.
            timer.Stop();
            lifetime.Cancel();
            parent?.Dispose();
        };
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint windowHandle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint windowHandle, int index, nint value);

    /// <summary>
    /// The native handle exists only from this point on, so the style change cannot happen in the
    /// constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Never takes the focus from the program the user works in, and stays out of Alt+Tab.
        nint handle = new WindowInteropHelper(this).Handle;
        // Reads the current extended style and OR-s in the two flags, so bits that WPF already set
        // are kept.
        SetWindowLongPtr(handle, ExtendedStyleIndex,
            GetWindowLongPtr(handle, ExtendedStyleIndex) | ToolWindowStyle | NoActivateStyle);
    }

    private async Task MonitorAsync()
    {
        try
        {
            // Runs until the service's stream ends or the token is cancelled; each batch replaces
            // the previous one instead of being merged into it.
            await foreach (IReadOnlyList<HardwareSensorReading> batch in sensorService.MonitorAsync(lifetime.Token))
            {
                readings = batch;
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Closing stops the monitor.
        }
    }

    /// <summary>
    /// Runs on load and on each tick, in this order: exit check, settings reload, culture and
    /// interval, text rebuild, visibility.
    /// </summary>
    private async Task RefreshAsync()
    {
        // A null parent never closes the widget; an exited one closes it, and the Closed handler
        // then cancels everything else.
        if (parent is { HasExited: true })
        {
            Close();
            return;
        }

        // Reloaded when the program saved them, so the Sensors page's choices show without a restart.
        DateTime written = File.GetLastWriteTimeUtc(AppPaths.SettingsFile);
        // A changed write time triggers the reload, whichever way it changed.
        if (written != settingsWrittenAt)
        {
            try
            {
                settings = await settingsStore.LoadAsync(CancellationToken.None);
                // Recorded only after a successful load, so a failed read is retried on the next
                // tick.
                settingsWrittenAt = written;
            }
            catch (IOException)
            {
                // The program may be writing the file; the last settings stay until the next tick.
            }
        }

        // The settings load may have spanned a close of the window.
        if (lifetime.IsCancellationRequested)
        {
            return; // Closed meanwhile.
        }

        // Every language other than tr-TR falls back to en-US; SensorText reads this culture for
        // the labels below.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(settings.Language == "tr-TR" ? "tr-TR" : "en-US");
        // Clamped so ticks are at least 250 ms apart: a setting of 100 gives 250 ms, and 1000
        // stays 1000 ms.
        timer.Interval = TimeSpan.FromMilliseconds(Math.Max(250, settings.SensorRefreshIntervalMilliseconds));

        // The text is rebuilt from scratch on each refresh, so removed sensors disappear at once.
        text.Inlines.Clear();
        // The normalized selection sets the order of the lines.
        foreach (string id in TaskbarSensorSelection.Normalize(settings.TaskbarSensorIds))
        {
            HardwareSensorReading? reading =
                readings.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (reading is null)
            {
                continue;
            }

            // Line breaks go only between entries, so the block has no leading or trailing empty
            // line.
            if (text.Inlines.Count > 0)
            {
                text.Inlines.Add(new LineBreak());
            }

            // The compact form shows only the sensor name; the full form is "hardware · sensor",
            // and each part is passed through SensorText.
            string label = settings.TaskbarSensorCompactLabels
                ? SensorText.Get(reading.Name)
                : SensorText.Get(reading.HardwareName) + " · " + SensorText.Get(reading.Name);
            text.Inlines.Add(new Run(label + "  ") { Foreground = LabelBrush });
            text.Inlines.Add(new Run(ValueText(reading)) { FontWeight = FontWeights.SemiBold });
        }

        // `&&` binds tighter than `||`: the widget hides when no line was written, or when the
        // fullscreen option is on and the foreground window fills the screen.
        bool hidden = text.Inlines.Count == 0
            || settings.TaskbarSensorHideInFullscreen && memoryRelief.IsForegroundFullScreen();
        Visibility = hidden ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>
    /// Builds the value text for one reading; the status text for a reading that is not available
    /// takes priority over any value.
    /// </summary>
    private static string ValueText(HardwareSensorReading reading)
    {
        if (!reading.IsAvailable)
        {
            // Stale wins over unavailable when the reading is both.
            return SensorText.Get(reading.IsStale ? "SensorStale" : "SensorUnavailable");
        }

        // The code assumes that an available reading carries a value.
        double value = reading.Value!.Value;
        if (reading.Kind == HardwareSensorKind.Network)
        {
            // Same steps as the Sensors page.
            string rate = SensorText.Get("SensorBytesPerSecond");
            // Divides by 1024 or 1024² and shows one decimal: 2,500,000 gives "2.4 M" plus the
            // rate text, 2048 gives "2.0 K", and 500 gives "500".
            return value >= 1_048_576 ? $"{value / 1_048_576:0.0} M{rate}"
                : value >= 1024 ? $"{value / 1024:0.0} K{rate}"
                : $"{value:0} {rate}";
        }

        // Shows at most one decimal, so 42.0 shows as "42" and 42.56 as "42.6"; TrimEnd drops the
        // trailing space when the unit text is empty.
        return $"{value:0.#} {SensorText.Get(reading.Unit)}".TrimEnd();
    }

    private void PlaceByTaskbar()
    {
        // The corner of the work area that touches the taskbar, wherever it is docked.
        Rect area = SystemParameters.WorkArea;
        // A work area that starts right of zero means the taskbar is docked left, so the window
        // aligns to that left edge; otherwise it aligns its right edge with the right edge of the
        // area. For example, a width of 150 in a 1920-wide area gives Left 1770.
        Left = area.Left > 0 ? area.Left : area.Right - ActualWidth;
        // The same rule vertically: a top edge below zero means the taskbar is at the top,
        // otherwise the window sits on the bottom edge.
        Top = area.Top > 0 ? area.Top : area.Bottom - ActualHeight;
    }
}
