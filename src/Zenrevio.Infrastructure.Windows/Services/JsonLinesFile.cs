/*
 * Stores items of one type as one JSON object per line and keeps the file near a capacity by
 * rewriting it with only the newest items. One lock guards appends and reads, so compaction never
 * runs during a read by the same instance.
 */
using System.Text.Json;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>JSONL file with bounded growth; compacted in place when the cap is exceeded.</summary>
internal sealed class JsonLinesFile<T>(string path, int capacity) where T : class
{
    private readonly object gate = new();
    /// <summary>
    /// Counts appends since the last prune. Pruning every capacity/20 appends avoids rereading the
    /// file on each append.
    /// </summary>
    private int appendsSincePrune;

    public void Append(T item)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, JsonSerializer.Serialize(item) + Environment.NewLine);
            // For example, capacity 1000 prunes every 50 appends. A capacity below 20 gives 0,
            // which Math.Max raises to 1, so it prunes on every append.
            if (++appendsSincePrune >= Math.Max(1, capacity / 20))
            {
                appendsSincePrune = 0;
                Prune();
            }
        }
    }

    public List<T> ReadAll()
    {
        lock (gate) return Read();
    }

    private void Prune()
    {
        var all = Read();
        // Between prunes the file can hold up to capacity/20 − 1 items more than capacity.
        if (all.Count <= capacity) return;
        var temp = path + ".tmp";
        // Keeps the last capacity items, which are the newest because appends go to the end.
        // Unreadable lines are dropped by the rewrite.
        File.WriteAllLines(temp, all.Skip(all.Count - capacity).Select(s => JsonSerializer.Serialize(s)));
        // Writing a temporary file and moving it over the original means a failure mid-write
        // leaves the old file whole.
        File.Move(temp, path, overwrite: true);
    }

    private List<T> Read()
    {
        var result = new List<T>();
        if (!File.Exists(path)) return result;
        try
        {
            // An IOException while enumerating ends reading but keeps the items read so far.
            foreach (var line in File.ReadLines(path))
            {
                try
                {
                    var item = JsonSerializer.Deserialize<T>(line);
                    if (item is not null) result.Add(item);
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
