/*
 * Reads up to 200 of the newest boot and slow-application events from the diagnostics performance
 * log as XML. BootEventParser turns them into the last boot's start and duration and the slowest
 * programs since that boot. When access is denied, the result only says administrator rights are
 * needed. TryGetDelay matches startup entry names against those slow programs.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using System.Xml.Linq;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Last boot time and the programs that slowed it, from Microsoft-Windows-Diagnostics-Performance/Operational
/// (event 100: boot, event 101: an application that started slower than usual). The log is readable by
/// administrators only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsBootPerformanceService : IBootPerformanceService
{
    private const string LogName = "Microsoft-Windows-Diagnostics-Performance/Operational";
    private const int MaximumEvents = 200;

    public Task<BootPerformance> GetAsync(CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            var events = new List<string>();
            try
            {
                var query = new EventLogQuery(LogName, PathType.LogName, "*[System[(EventID=100 or EventID=101)]]")
                {
                    ReverseDirection = true
                };
                using var reader = new EventLogReader(query);
                // ReverseDirection makes the first 200 records the newest ones. Each record is
                // disposed after its XML is taken, and cancellation is checked once per record.
                while (events.Count < MaximumEvents && reader.ReadEvent() is { } record)
                {
                    using (record)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        events.Add(record.ToXml());
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                return new BootPerformance(null, null, [], NeedsAdministrator: true);
            }
            catch (EventLogException)
            {
                // A missing or disabled log reports no boot data.
            }

            // Also reached after an EventLogException, so any events read before the error are
            // still parsed.
            return BootEventParser.Parse(events);
        }, cancellationToken);
}

/// <summary>Reads boot events from their XML and matches slow programs to startup entries.</summary>
public static class BootEventParser
{
    private static readonly XNamespace Event = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>The newest boot (event 100) and the slow programs (event 101) logged since it started.</summary>
    public static BootPerformance Parse(IEnumerable<string> eventXml)
    {
        // An event without an EventID gets Id 0 and matches neither filter below. When a Data name
        // repeats, its first value wins. A missing EventData gives an empty dictionary.
        var events = eventXml.Select(XElement.Parse).Select(element => (
            Id: (int?)element.Element(Event + "System")?.Element(Event + "EventID") ?? 0,
            Created: ParseTime(element.Element(Event + "System")?.Element(Event + "TimeCreated")?.Attribute("SystemTime")?.Value),
            Data: element.Element(Event + "EventData")?.Elements(Event + "Data")
                .Where(data => data.Attribute("Name") is not null)
                .GroupBy(data => data.Attribute("Name")!.Value, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.Ordinal)
                ?? new Dictionary<string, string>(StringComparer.Ordinal)))
            .ToArray();
        // With no event 100, FirstOrDefault returns the default tuple, whose Data is null. Start
        // and duration are then both null.
        var boot = events.Where(item => item.Id == 100).OrderByDescending(item => item.Created).FirstOrDefault();
        // BootStartTime is preferred; if it is missing or unparseable, the boot event's creation
        // time is used.
        DateTimeOffset? start = boot.Data is null ? null : ParseTime(boot.Data.GetValueOrDefault("BootStartTime")) ?? boot.Created;
        // BootTime is in milliseconds, so "45210" gives a duration of 45.21 seconds.
        TimeSpan? duration = boot.Data is not null && double.TryParse(boot.Data.GetValueOrDefault("BootTime"), NumberStyles.Float, CultureInfo.InvariantCulture, out var milliseconds)
            ? TimeSpan.FromMilliseconds(milliseconds)
            : null;
        // Without a boot start, all slow-application events count. The name falls back to the Name
        // field's file name without extension. DegradationTime in milliseconds becomes seconds to
        // one decimal, so 2345 gives 2.3; an unparseable value gives 0. Nameless entries are
        // dropped. Names differing only in case merge into one entry with the largest delay, and
        // the result is sorted slowest first.
        var slowApps = events
            .Where(item => item.Id == 101 && (start is null || item.Created >= start))
            .Select(item => new BootSlowApp(
                item.Data.GetValueOrDefault("FriendlyName") is { Length: > 0 } friendly
                    ? friendly
                    : Path.GetFileNameWithoutExtension(item.Data.GetValueOrDefault("Name") ?? string.Empty),
                double.TryParse(item.Data.GetValueOrDefault("DegradationTime"), NumberStyles.Float, CultureInfo.InvariantCulture, out var delay)
                    ? Math.Round(delay / 1000, 1)
                    : 0))
            .Where(app => app.Name.Length > 0)
            .GroupBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.MaxBy(app => app.DelaySeconds)!)
            .OrderByDescending(app => app.DelaySeconds)
            .ToArray();
        return new BootPerformance(start, duration, slowApps, NeedsAdministrator: false);
    }

    /// <summary>
    /// True when a startup entry names a slow program: equal names once case, spaces, punctuation and
    /// ".exe" are dropped, or one name holding the other. Gives the longest delay found.
    /// </summary>
    public static bool TryGetDelay(string name, IReadOnlyList<BootSlowApp> slowApps, out double seconds)
    {
        // Both names must keep at least three characters after normalizing, so very short names
        // never match through containment.
        var entry = Normalize(name);
        seconds = 0;
        var found = false;
        foreach (var app in slowApps)
        {
            var candidate = Normalize(app.Name);
            // Containment either way covers equal names. For example, "Steam Client" becomes
            // "steamclient", which contains "steam" from "Steam.exe", so they match. With several
            // matches, the largest delay is kept.
            if (entry.Length >= 3 && candidate.Length >= 3 &&
                (entry.Contains(candidate, StringComparison.Ordinal) || candidate.Contains(entry, StringComparison.Ordinal)) &&
                (!found || app.DelaySeconds > seconds))
            {
                seconds = app.DelaySeconds;
                found = true;
            }
        }

        return found;
    }

    private static string Normalize(string value)
    {
        var text = (value ?? string.Empty).Trim();
        // ".exe" is cut before punctuation is removed; otherwise "steam.exe" would become
        // "steamexe" and fail to equal "steam".
        if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            text = text[..^4];
        }

        return new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Times without an offset are taken as UTC and then converted to local time. Null or
    /// unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time) ? time.ToLocalTime() : null;
}
