/*
 * Keeps a local driver catalog that is seeded from a packaged manifest and archive, can be
 * refreshed from a remote base URI, and is used to match installed drivers. Status and matching
 * calls first run a bootstrap step, which activates the packaged catalog when none is active or
 * when the packaged version is newer. Refresh downloads a manifest and a compressed archive under
 * size caps and hands both to the file store for activation. One semaphore serializes bootstrap
 * activation and remote refresh, so two activations never overlap. Expected I/O, parse and data
 * failures become Corrupt, empty or failed results instead of propagating.
 */
namespace Zenrevio.Infrastructure.Windows.Services;

using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

public sealed class WindowsDriverCatalogService : IDriverCatalogService
{
    /// <summary>
    /// Web defaults match property names case-insensitively in camelCase, for both the remote and
    /// the packaged manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const string ManifestFileName = "manifest.json";
    private const string ArchiveFileName = "catalog.sqlite.br";
    private readonly string storageDirectory;
    private readonly string packagedDirectory;
    private readonly string publicKeyPem;
    private readonly HttpClient httpClient;
    private readonly Uri? remoteBaseUri;
    private readonly DriverCatalogFileStore store;
    /// <summary>
    /// Count of one. RefreshAsync holds it for its whole run, and EnsureBootstrapAsync holds it
    /// only around activation. SemaphoreSlim is not reentrant, so code holding it must not call
    /// GetStatusAsync or MatchAsync.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public WindowsDriverCatalogService(
        string storageDirectory,
        string packagedDirectory,
        string publicKeyPem,
        HttpClient httpClient,
        Uri? remoteBaseUri = null)
    {
        // Both directories are made absolute once, so later Path.Combine results do not depend on
        // the process's current directory at call time.
        this.storageDirectory = Path.GetFullPath(storageDirectory);
        this.packagedDirectory = Path.GetFullPath(packagedDirectory);
        this.publicKeyPem = publicKeyPem;
        this.httpClient = httpClient;
        this.remoteBaseUri = remoteBaseUri;
        store = new DriverCatalogFileStore(this.storageDirectory, publicKeyPem);
    }

    /// <summary>
    /// Bootstrap runs first, so a fresh install reports the packaged catalog as Ready. The last
    /// status field is the current time, not a stored value. Corrupt also covers failures raised
    /// during bootstrap.
    /// </summary>
    public async Task<DriverCatalogStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            await EnsureBootstrapAsync(cancellationToken).ConfigureAwait(false);
            var active = await store.GetActiveAsync(cancellationToken).ConfigureAwait(false);
            return active == null
                ? new DriverCatalogStatus(DriverCatalogState.Missing, null, 0, null, null)
                : new(
                    DriverCatalogState.Ready,
                    active.Manifest.CatalogVersion,
                    active.Manifest.EntryCount,
                    active.Manifest.CreatedUtc,
                    DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return new DriverCatalogStatus(DriverCatalogState.Corrupt, null, 0, null, null);
        }
    }

    public async Task<ServiceActionResult> RefreshAsync(bool force, CancellationToken cancellationToken)
    {
        // Without a remote source, refresh only reports the bootstrapped local state:
        // "catalog-current" when Ready, otherwise "catalog-unavailable".
        if (remoteBaseUri == null)
        {
            var status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
            return new(
                status.State == DriverCatalogState.Ready,
                status.State == DriverCatalogState.Ready ? "catalog-current" : "catalog-unavailable",
                false,
                status.EntryCount);
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(storageDirectory);
            var now = DateTimeOffset.UtcNow;
            // This reads the time of the last attempt, not the last success. Because it is written
            // before any network call, a failed download still counts for the next IsRefreshDue
            // check.
            var lastAttempt = await ReadLastAttemptAsync(cancellationToken).ConfigureAwait(false);
            if (!DriverCatalogRefreshPolicy.IsRefreshDue(lastAttempt, now, force))
            {
                var active = await store.GetActiveAsync(cancellationToken).ConfigureAwait(false);
                return new(active != null, "catalog-current", false, active?.Manifest.EntryCount ?? 0);
            }

            // The round-trip "O" format is what ReadLastAttemptAsync parses back.
            await File.WriteAllTextAsync(
                Path.Combine(storageDirectory, "last-attempt.txt"),
                now.ToString("O"),
                cancellationToken).ConfigureAwait(false);
            using var manifestRequest = DriverCatalogRefreshPolicy.CreateManifestRequest(remoteBaseUri);
            using var manifestResponse = await httpClient
                .SendAsync(manifestRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            manifestResponse.EnsureSuccessStatusCode();
            // The manifest is capped at 64 KiB (65,536 bytes). The archive uses the archive
            // policy's own limit.
            var manifestBytes = await ReadLimitedAsync(manifestResponse.Content, 64 * 1024, cancellationToken)
                .ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<DriverCatalogManifest>(manifestBytes, JsonOptions)
                ?? throw new InvalidDataException("The remote catalog manifest is empty.");
            using var archiveRequest = new HttpRequestMessage(
                HttpMethod.Get,
                new Uri(remoteBaseUri, ArchiveFileName));

            using var archiveResponse = await httpClient
                .SendAsync(archiveRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            archiveResponse.EnsureSuccessStatusCode();
            var archive = await ReadLimitedAsync(archiveResponse.Content, DriverCatalogArchivePolicy.MaximumCompressedBytes, cancellationToken)
                .ConfigureAwait(false);
            await store.ActivateAsync(manifest, archive, cancellationToken).ConfigureAwait(false);
            return new(true, "catalog-updated", false, manifest.EntryCount);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is
            HttpRequestException or IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            // The entry count is 0 on failure even if an earlier catalog is still active.
            return new(false, "catalog-update-failed", false, 0);
        }
        finally
        {
            // Runs on every path, including the early "catalog-current" return.
            gate.Release();
        }
    }

    /// <summary>
    /// Returns an empty case-insensitive dictionary when no catalog is active or its data is
    /// invalid. IOException from bootstrap is not caught here. Each driver becomes a device
    /// carrying its hardware IDs, the running OS build number and an architecture name. X64 maps to
    /// "x64", and any other value maps to its lowercased enum name, such as "arm64".
    /// </summary>
    public async Task<IReadOnlyDictionary<string, DriverCatalogMatch>> MatchAsync(
        IReadOnlyList<DriverInfo> drivers,
        CancellationToken cancellationToken)
    {
        ActiveDriverCatalog? active;
        try
        {
            await EnsureBootstrapAsync(cancellationToken).ConfigureAwait(false);
            active = await store.GetActiveAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            return new Dictionary<string, DriverCatalogMatch>(StringComparer.OrdinalIgnoreCase);
        }

        if (active == null)
        {
            return new Dictionary<string, DriverCatalogMatch>(StringComparer.OrdinalIgnoreCase);
        }

        await using var repository = new SqliteDriverCatalogRepository(active.DatabasePath);
        var devices = drivers
            .Select(driver => new DriverCatalogDevice(
                driver.DeviceId,
                driver.HardwareIds ?? [],
                [],
                driver.CurrentVersion,
                Environment.OSVersion.Version.Build,
                RuntimeInformation.OSArchitecture == Architecture.X64
                    ? "x64"
                    : RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                []))
            .ToArray();
        return await repository.MatchManyAsync(devices, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Double-checked activation. A cheap check without the lock skips the common case, and the
    /// re-read under the gate stops two concurrent callers from both activating. The &amp;&amp;
    /// binds tighter than ||, so the method does nothing when there is no packaged manifest, or
    /// when a catalog is active and the packaged one is not newer.
    /// </summary>
    private async Task EnsureBootstrapAsync(CancellationToken cancellationToken)
    {
        var active = await store.GetActiveAsync(cancellationToken).ConfigureAwait(false);
        var packaged = await ReadPackagedManifestAsync(cancellationToken).ConfigureAwait(false);
        if (packaged == null || active != null && !IsNewer(packaged, active.Manifest))
        {
            return;
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            active = await store.GetActiveAsync(cancellationToken).ConfigureAwait(false);
            packaged = await ReadPackagedManifestAsync(cancellationToken).ConfigureAwait(false);
            if (packaged == null || active != null && !IsNewer(packaged, active.Manifest))
            {
                return;
            }

            var archivePath = Path.Combine(packagedDirectory, ArchiveFileName);
            // A manifest without its archive is skipped silently, leaving any current catalog in
            // place.
            if (!File.Exists(archivePath))
            {
                return;
            }

            var archive = await File.ReadAllBytesAsync(archivePath, cancellationToken).ConfigureAwait(false);
            await store.ActivateAsync(packaged, archive, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns null only when the file is absent. Malformed JSON, or a document that is literally
    /// null, becomes InvalidDataException so callers' exception filters catch it.
    /// </summary>
    private async Task<DriverCatalogManifest?> ReadPackagedManifestAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(packagedDirectory, ManifestFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var content = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<DriverCatalogManifest>(content, JsonOptions)
                ?? throw new InvalidDataException("The packaged catalog manifest is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The packaged catalog manifest is invalid.", exception);
        }
    }

    /// <summary>
    /// Compares as System.Version when both strings parse. For example, "1.10" vs "1.9" gives true,
    /// where an ordinal string compare would say "1.10" is smaller. If either string fails to
    /// parse, ordinal comparison is used. Equal versions return false, so bootstrap does not
    /// reactivate the same catalog.
    /// </summary>
    private static bool IsNewer(DriverCatalogManifest candidate, DriverCatalogManifest current) =>
        Version.TryParse(candidate.CatalogVersion, out var newVersion)
        && Version.TryParse(current.CatalogVersion, out var currentVersion)
            ? newVersion > currentVersion
            : string.Compare(candidate.CatalogVersion, current.CatalogVersion, StringComparison.Ordinal) > 0;

    /// <summary>
    /// Passes null to the refresh policy when the file is missing or its text does not parse as a
    /// date.
    /// </summary>
    private async Task<DateTimeOffset?> ReadLastAttemptAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(storageDirectory, "last-attempt.txt");
        return File.Exists(path)
            && DateTimeOffset.TryParse(
                await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false),
                out var value)
                ? value
                : null;
    }

    /// <summary>
    /// A declared Content-Length is checked first so oversized responses fail before reading. The
    /// limit is then enforced while streaming, because the header may be absent or inaccurate.
    /// Exactly maximumBytes is allowed.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(
        HttpContent content,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        if (content.Headers.ContentLength is { } length && length > maximumBytes)
        {
            throw new InvalidDataException("The catalog response exceeds its safety limit.");
        }

        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Initial capacity is at most 1 MiB, so large limits do not preallocate the full cap.
        await using var destination = new MemoryStream(Math.Min(maximumBytes, 1024 * 1024));
        var buffer = new byte[80 * 1024];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return destination.ToArray();
            }

            // The check runs before writing, so the buffer never grows past the limit.
            if (destination.Length + read > maximumBytes)
            {
                throw new InvalidDataException("The catalog response exceeds its safety limit.");
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }
}
