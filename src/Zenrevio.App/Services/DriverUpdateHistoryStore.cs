/*
 * Keeps a newest-first history of driver-update runs in one JSON file at the given path. Both
 * public methods take the same one-slot semaphore, so on one instance a record's read, prepend and
 * write cannot interleave with another call. RecordAsync writes to a .tmp file and then moves it
 * over the old file.
 */
using System.Text.Json;

namespace Zenrevio.App.Services;

/// <summary>The outcome of one run of the driver updates.</summary>
public sealed record DriverUpdateHistoryEntry(
    DateTimeOffset CompletedUtc,
    string StatusCode,
    int SucceededCount,
    int FailedCount,
    bool RequiresRestart);

/// <summary>The last driver-update runs, newest first, in one JSON file.</summary>
public sealed class DriverUpdateHistoryStore(string path)
{
    /// <summary>
    /// When a new run is recorded, runs beyond the 20th are dropped.
    /// </summary>
    private const int MaximumEntries = 20;
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<IReadOnlyList<DriverUpdateHistoryEntry>> GetRecentAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task RecordAsync(DriverUpdateHistoryEntry entry, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The new entry is put first before trimming, so with 20 runs stored the oldest one
            // falls off.
            var entries = (await ReadAsync(cancellationToken).ConfigureAwait(false)).Prepend(entry).Take(MaximumEntries).ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(entries), cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<IReadOnlyList<DriverUpdateHistoryEntry>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return [];
        try
        {
            var entries = JsonSerializer.Deserialize<DriverUpdateHistoryEntry[]>(
                await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)) ?? [];
            return entries.OrderByDescending(item => item.CompletedUtc).ToArray();
        }
        catch (JsonException)
        {
            // A file that is not valid JSON reads as empty, and the next record then starts a
            // fresh history over it.
            return [];
        }
    }
}
