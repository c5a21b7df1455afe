using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>JSONL history with bounded growth; compacted in place when the cap is exceeded.</summary>
public sealed class HealthHistoryStore
{
    /// <summary>
    /// 7 × 24 × 60 = 10,080.
    /// </summary>
    public const int DefaultCapacity = 10_080; // one week at 1 sample/min
    private readonly JsonLinesFile<HealthSample> file;

    public HealthHistoryStore(string path, int maxEntries = DefaultCapacity)
    {
        file = new JsonLinesFile<HealthSample>(path, maxEntries);
    }

    public void Append(HealthSample sample) => file.Append(sample);

    /// <summary>
    /// Inclusive of since; parses the whole file on every call and keeps file order.
    /// </summary>
    public IReadOnlyList<HealthSample> ReadSince(DateTimeOffset since)
    {
        return file.ReadAll().Where(s => s.Time >= since).ToArray();
    }
}
