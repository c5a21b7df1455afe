using Zenrevio.Application.Profiles;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>JSONL log of game sessions with bounded growth; compacted in place when the cap is exceeded.</summary>
public sealed class GameSessionStore
{
    private readonly JsonLinesFile<GameSession> file;

    public GameSessionStore(string path, int maxEntries)
    {
        file = new JsonLinesFile<GameSession>(path, maxEntries);
    }

    public void Append(GameSession session) => file.Append(session);

    /// <summary>
    /// Null when the log holds no sessions.
    /// </summary>
    public GameSession? Latest() => file.ReadAll().MaxBy(session => session.End);

    /// <summary>Play time per game since the given time, longest first.</summary>
    public IReadOnlyList<(string ProcessName, TimeSpan Total)> TotalsSince(DateTimeOffset since)
    {
        // Sessions that began before since are clipped: 09:00–10:00 with since 09:30 counts 30
        // minutes; names are normalized so variants of one process add up.
        return file.ReadAll()
            .Where(session => session.End > since)
            .GroupBy(session => GameProcessName.Normalize(session.ProcessName))
            .Select(group => (group.Key, TimeSpan.FromTicks(group.Sum(session =>
                (session.End - (session.Start > since ? session.Start : since)).Ticks))))
            .OrderByDescending(total => total.Item2)
            .ToArray();
    }
}
