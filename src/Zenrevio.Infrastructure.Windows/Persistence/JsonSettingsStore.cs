using System.Text.Json;
using System.Text.Json.Serialization;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Persistence;

/// <summary>Keeps the user settings in settings.json below the application root.</summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>
    /// Shared with profile import and export, so both read and write enums by name.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string path;

    public JsonSettingsStore(string root) => path = Path.Combine(root, "settings.json");

    public async Task<UserSettings> LoadAsync(CancellationToken cancellationToken)
    {
        // A missing file yields the defaults and creates nothing.
        if (!File.Exists(path))
        {
            return UserSettings.Default;
        }

        // Sharing read, write and delete lets another handle keep or replace the file while it is
        // being read.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, useAsync: true);
        try
        {
            // A file holding the JSON literal null also yields the defaults; only JsonException is
            // caught, so I/O errors propagate.
            return await JsonSerializer.DeserializeAsync<UserSettings>(stream, Options, cancellationToken).ConfigureAwait(false)
                   ?? UserSettings.Default;
        }
        catch (JsonException)
        {
            // A damaged file falls back to the defaults; the next save replaces it.
            return UserSettings.Default;
        }
    }

    public Task SaveAsync(UserSettings settings, CancellationToken cancellationToken) =>
        WriteWholeAsync(path, settings, cancellationToken);

    /// <summary>Writes a temporary file beside the target and moves it over, so a crash leaves the old file.</summary>
    internal static async Task WriteWholeAsync<T>(string target, T value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(value);
        // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return an
        // empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        // A fresh name per call keeps concurrent saves from sharing a temporary file.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // WriteThrough puts the bytes on disk before the move makes them visible under the
            // real name.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken).ConfigureAwait(false);
            }

            // Windows refuses to replace a file another handle holds open (the widget and the periodic readers
            // load settings.json now and then), so the move is tried again for a moment.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.Move(temporary, target, overwrite: true);
                    break;
                }
                catch (Exception exception) when (attempt < 10 && exception is IOException or UnauthorizedAccessException)
                {
                    // At most 10 attempts with 9 waits of 50 ms, about 450 ms in all; the tenth
                    // failure, or any other exception type, propagates.
                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // After a failed move, an error or a cancellation the temporary file is removed; after
            // a successful move it no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
