/*
 * Listens for the tracker's session-ended event and turns each long enough session into a
 * localized notification. The message gives the duration and, when history samples exist for that
 * window, CPU and memory figures.
 */
using System.Windows;
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App.Services;

public sealed class SessionSummaryNotifier(
    GameSessionTracker tracker,
    HealthHistoryStore history,
    NotificationCenter notifications,
    LocalizationService localization)
{
    private static readonly TimeSpan MinimumLength = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Each call attaches another handler to the tracker event.
    /// </summary>
    public void Start() => tracker.SessionEnded += OnSessionEnded;

    internal string BuildMessage(string gameName, DateTimeOffset start, DateTimeOffset end)
    {
        var duration = end - start;
        var formattedDuration = FormatDuration(duration);
        // The history is read from the session start, then trimmed to samples no later than the
        // end, giving the session's exact window.
        var samples = history.ReadSince(start).Where(sample => sample.Time <= end).ToArray();
        var summary = GameSessionSummary.Create(samples);
        // A null summary, which can come from a window with no samples, falls back to the shorter
        // format without CPU and memory figures.
        return summary is null
            ? string.Format(localization["SessionEndedShortFormat"], gameName, formattedDuration)
            : string.Format(localization["SessionEndedFormat"], gameName, formattedDuration,
                summary.AverageCpu, summary.PeakCpu, summary.AverageMemory);
    }

    internal string FormatDuration(TimeSpan length)
    {
        // For example, 1h30m gives 1 hour and 30 minutes, and 90 seconds gives 1 minute. Anything
        // under a minute still shows 1 because of Math.Max.
        return length.TotalHours >= 1
            ? string.Format(localization["DurationHoursMinutesFormat"], (int)length.TotalHours, length.Minutes)
            : string.Format(localization["DurationMinutesFormat"], Math.Max(1, (int)length.TotalMinutes));
    }

    private void OnSessionEnded(string gameName, DateTimeOffset start, DateTimeOffset end)
    {
        // Sessions shorter than two minutes produce no notification at all.
        if (end - start < MinimumLength)
        {
            return;
        }

        var message = BuildMessage(gameName, start, end);
        // Publishing is queued on the WPF dispatcher, so the observable collection changes on the
        // UI thread. Without a current Application, nothing is published.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            notifications.Publish(localization["SessionEndedTitle"], message, NotificationLevel.Information));
    }
}
