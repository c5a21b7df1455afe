using System.Text.Json;
using Zenrevio.Application.Contracts;

namespace Zenrevio.Infrastructure.Windows.Diagnostics;

public sealed class LocalJsonLogService : ILocalLogService
{
    private readonly string logFolder;
    private readonly SensitiveDataSanitizer sanitizer;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes; checked before each append, so the file can end slightly
    /// above it.
    /// </summary>
    private const long MaximumFileBytes = 2 * 1024 * 1024;

    public LocalJsonLogService(string logFolder, SensitiveDataSanitizer sanitizer)
    {
        this.logFolder = logFolder;
        this.sanitizer = sanitizer;
    }

    public async Task WriteAsync(string level, string eventName, IReadOnlyDictionary<string, string>? properties, CancellationToken cancellationToken)
    {
        var entry = new
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Level = level,
            Event = sanitizer.Sanitize(eventName),
            Properties = properties?.ToDictionary(item => item.Key, item => sanitizer.SanitizeProperty(item.Key, item.Value), StringComparer.Ordinal)
        };
        // Serialized before taking the gate so the lock covers only file work.
        string line = JsonSerializer.Serialize(entry) + Environment.NewLine;
        // One write or rotation at a time per instance; a cancelled wait throws before the try, so
        // there is nothing to release.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // I/O and access failures drop the entry silently; cancellation still propagates.
        try
        {
            Directory.CreateDirectory(logFolder);
            RotateIfNeeded();
            await File.AppendAllTextAsync(Path.Combine(logFolder, "zenrevio.log"), line, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { gate.Release(); }
    }

    private void RotateIfNeeded()
    {
        string current = Path.Combine(logFolder, "zenrevio.log");
        if (!File.Exists(current) || new FileInfo(current).Length < MaximumFileBytes) return;
        string oldest = Path.Combine(logFolder, "zenrevio.5.log");
        if (File.Exists(oldest)) File.Delete(oldest);
        // Moves from the highest index down so each target name is already free; deleting index 5
        // first keeps at most five rotated files.
        for (int index = 4; index >= 1; index--)
        {
            string source = Path.Combine(logFolder, $"zenrevio.{index}.log");
            if (File.Exists(source)) File.Move(source, Path.Combine(logFolder, $"zenrevio.{index + 1}.log"));
        }
        File.Move(current, Path.Combine(logFolder, "zenrevio.1.log"));
    }
}
