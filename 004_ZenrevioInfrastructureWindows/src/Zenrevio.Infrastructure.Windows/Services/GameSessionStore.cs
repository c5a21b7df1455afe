using System.Text.Json;
using Zenrevio.Application.Profiles;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>JSONL log of game sessions with bounded growth; compacted in place when the cap is exceeded.</summary>
public sealed class GameSessionStore
{
    private readonly string path;
    private readonly int maxEntries;
    private readonly object gate = new();
    private int appendsSincePrune;

    public GameSessionStore(string path, int maxEntries)
    {
        this.path = path;
        this.maxEntries = maxEntries;
    }

    public void Append(GameSession session)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, JsonSerializer.Serialize(session) + Environment.NewLine);
            if (++appendsSincePrune >= Math.Max(1, maxEntries / 20))
            {
                appendsSincePrune = 0;
                Prune();
            }
        }
    }

    public GameSession? Latest()
    {
        lock (gate) return ReadAll().MaxBy(session => session.End);
    }

    /// <summary>Play time per game since the given time, longest first.</summary>
    public IReadOnlyList<(string ProcessName, TimeSpan Total)> TotalsSince(DateTimeOffset since)
    {
        lock (gate)
        {
            return ReadAll()
                .Where(session => session.End > since)
                .GroupBy(session => GameProcessName.Normalize(session.ProcessName))
                .Select(group => (group.Key, TimeSpan.FromTicks(group.Sum(session =>
                    (session.End - (session.Start > since ? session.Start : since)).Ticks))))
                .OrderByDescending(total => total.Item2)
                .ToArray();
        }
    }

    private void Prune()
    {
        var all = ReadAll();
        if (all.Count <= maxEntries) return;
        var temp = path + ".tmp";
        File.WriteAllLines(temp, all.Skip(all.Count - maxEntries).Select(s => JsonSerializer.Serialize(s)));
        File.Move(temp, path, overwrite: true);
    }

    private List<GameSession> ReadAll()
    {
        var result = new List<GameSession>();
        if (!File.Exists(path)) return result;
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                try
                {
                    var session = JsonSerializer.Deserialize<GameSession>(line);
                    if (session is not null) result.Add(session);
                }
                catch (JsonException)
                {
                    // skip the unreadable line
                }
            }
        }
        catch (IOException)
        {
        }
        return result;
    }
}
