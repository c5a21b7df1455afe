using System.Text.Json;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>JSONL history with bounded growth; compacted in place when the cap is exceeded.</summary>
public sealed class HealthHistoryStore
{
    public const int DefaultCapacity = 10_080; // one week at 1 sample/min
    private readonly string path;
    private readonly int capacity;
    private readonly object gate = new();
    private int appendsSincePrune;

    public HealthHistoryStore(string path, int maxEntries = DefaultCapacity)
    {
        this.path = path;
        this.capacity = maxEntries;
    }

    public void Append(HealthSample sample)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, JsonSerializer.Serialize(sample) + Environment.NewLine);
            if (++appendsSincePrune >= Math.Max(1, capacity / 20))
            {
                appendsSincePrune = 0;
                Prune();
            }
        }
    }

    public IReadOnlyList<HealthSample> ReadSince(DateTimeOffset since)
    {
        lock (gate) return ReadAll().Where(s => s.Time >= since).ToArray();
    }

    private void Prune()
    {
        var all = ReadAll();
        if (all.Count <= capacity) return;
        var temp = path + ".tmp";
        File.WriteAllLines(temp, all.Skip(all.Count - capacity).Select(s => JsonSerializer.Serialize(s)));
        File.Move(temp, path, overwrite: true);
    }

    private List<HealthSample> ReadAll()
    {
        var result = new List<HealthSample>();
        if (!File.Exists(path)) return result;
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                try
                {
                    var sample = JsonSerializer.Deserialize<HealthSample>(line);
                    if (sample is not null) result.Add(sample);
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
