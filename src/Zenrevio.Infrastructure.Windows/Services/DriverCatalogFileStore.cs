/*
 * Stores validated driver catalogs as versioned SQLite files in one directory and tracks the
 * current one through active.json, which names a database file and a manifest file. ActivateAsync
 * validates the catalog through DriverCatalogArchivePolicy and writes each file under a uniquely
 * named temporary name. It checks the SQLite integrity, moves the files into place and replaces
 * the pointer last. GetActiveAsync follows the pointer and checks the manifest signature, the
 * database SHA-256 and the SQLite integrity again before it returns the catalog. Every file name
 * passes through ResolveChildPath, which keeps it inside the directory.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenrevio.Infrastructure.Windows.Services;

public sealed class DriverCatalogFileStore
{
    private const string ActivePointerFileName = "active.json";
    /// <summary>
    /// The same options are used for writing and reading, so the web-style property names
    /// round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string directory;
    private readonly string publicKeyPem;

    public DriverCatalogFileStore(string directory, string publicKeyPem)
    {
        // The path is normalized once, so the prefix check in ResolveChildPath compares two
        // absolute paths.
        this.directory = Path.GetFullPath(directory);
        // A key is required because both activation and reading check signatures.
        this.publicKeyPem = !string.IsNullOrWhiteSpace(publicKeyPem)
            ? publicKeyPem
            : throw new ArgumentException("A catalog verification key is required.", nameof(publicKeyPem));
    }

    public async Task ActivateAsync(
        Domain.Models.DriverCatalogManifest manifest,
        byte[] compressedCatalog,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        byte[] catalog = await DriverCatalogArchivePolicy.ValidateAndDecompressAsync(
            manifest,
            compressedCatalog,
            publicKeyPem,
            cancellationToken: cancellationToken);

        // The suffix includes a prefix of the content hash, so two catalogs with the same version
        // string but different content get different file names.
        string versionSuffix = CreateSafeSuffix(manifest);
        string databaseName = "catalog-" + versionSuffix + ".sqlite";
        string manifestName = "catalog-" + versionSuffix + ".manifest.json";
        string databasePath = ResolveChildPath(databaseName);
        string manifestPath = ResolveChildPath(manifestName);
        // A fresh GUID in each temporary name keeps concurrent activations from writing to the
        // same file.
        string temporaryDatabase = ResolveChildPath("." + databaseName + "." + Guid.NewGuid().ToString("N") + ".tmp");
        string temporaryManifest = ResolveChildPath("." + manifestName + "." + Guid.NewGuid().ToString("N") + ".tmp");
        string temporaryPointer = ResolveChildPath("." + ActivePointerFileName + "." + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            await File.WriteAllBytesAsync(temporaryDatabase, catalog, cancellationToken);
            // The integrity check runs on the temporary copy, so a corrupt database never replaces
            // the file in place.
            if (!await SqliteDriverCatalogRepository.ValidateIntegrityAsync(temporaryDatabase, cancellationToken))
            {
                throw new InvalidDataException("The driver catalog database failed its integrity check.");
            }

            await File.WriteAllTextAsync(
                temporaryManifest,
                JsonSerializer.Serialize(manifest, JsonOptions),
                cancellationToken);
            File.Move(temporaryDatabase, databasePath, overwrite: true);
            File.Move(temporaryManifest, manifestPath, overwrite: true);

            string pointerJson = JsonSerializer.Serialize(
                new ActivePointer(databaseName, manifestName),
                JsonOptions);
            await File.WriteAllTextAsync(temporaryPointer, pointerJson, cancellationToken);
            // The pointer is swapped only after the database and the manifest are in place. If an
            // earlier step fails, the old pointer still names the previous catalog.
            File.Move(temporaryPointer, ResolveChildPath(ActivePointerFileName), overwrite: true);
        }
        finally
        {
            // After a successful move a temporary path no longer exists, so this cleanup only
            // matters when a step failed.
            DeleteTemporaryFile(temporaryDatabase);
            DeleteTemporaryFile(temporaryManifest);
            DeleteTemporaryFile(temporaryPointer);
        }
    }

    /// <summary>
    /// Returns null only when no pointer file exists. Any other problem throws
    /// InvalidDataException.
    /// </summary>
    public async Task<ActiveDriverCatalog?> GetActiveAsync(CancellationToken cancellationToken)
    {
        string pointerPath = ResolveChildPath(ActivePointerFileName);
        if (!File.Exists(pointerPath))
        {
            return null;
        }

        ActivePointer? pointer;
        Domain.Models.DriverCatalogManifest? manifest;
        try
        {
            string pointerJson = await File.ReadAllTextAsync(pointerPath, cancellationToken);
            pointer = JsonSerializer.Deserialize<ActivePointer>(pointerJson, JsonOptions);
            if (pointer is null)
            {
                throw new InvalidDataException("The active catalog pointer is empty.");
            }

            // The file names come from a file on disk, so ResolveChildPath rejects any name that
            // contains a directory part.
            string manifestJson = await File.ReadAllTextAsync(
                ResolveChildPath(pointer.ManifestFileName),
                cancellationToken);
            manifest = JsonSerializer.Deserialize<Domain.Models.DriverCatalogManifest>(manifestJson, JsonOptions)
                ?? throw new InvalidDataException("The active catalog manifest is empty.");
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // Callers see one exception type whether the JSON is malformed or the file cannot be
            // read.
            throw new InvalidDataException("The active driver catalog metadata is invalid.", exception);
        }

        // The signature is checked again at read time because the manifest on disk may have been
        // changed since activation.
        if (!DriverCatalogSignaturePolicy.Verify(manifest, publicKeyPem))
        {
            throw new InvalidDataException("The active driver catalog signature is invalid.");
        }

        string databasePath = ResolveChildPath(pointer.DatabaseFileName);
        bool databaseExists = File.Exists(databasePath);
        // The comparison uses UncompressedSha256 because the stored database holds the
        // decompressed catalog bytes.
        bool hasExpectedHash = databaseExists
            && await HasExpectedDatabaseHashAsync(
                databasePath,
                manifest.UncompressedSha256,
                cancellationToken);
        if (!hasExpectedHash)
        {
            throw new InvalidDataException("The active driver catalog database has changed.");
        }

        if (!await SqliteDriverCatalogRepository.ValidateIntegrityAsync(databasePath, cancellationToken))
        {
            throw new InvalidDataException("The active driver catalog database is corrupt.");
        }

        return new ActiveDriverCatalog(manifest, databasePath);
    }

    /// <summary>
    /// A name must equal its own Path.GetFileName, so "sub\x.sqlite" is rejected. A name such as
    /// "..", which passes that test, resolves to the parent folder and fails the prefix check. The
    /// trailing separator stops a sibling folder such as "data2" from matching the root "data".
    /// </summary>
    private string ResolveChildPath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) || !string.Equals(
            fileName,
            Path.GetFileName(fileName),
            StringComparison.Ordinal))
        {
            throw new InvalidDataException("The catalog file name is invalid.");
        }

        string path = Path.GetFullPath(Path.Combine(directory, fileName));
        string root = directory.EndsWith(Path.DirectorySeparatorChar)
            ? directory
            : directory + Path.DirectorySeparatorChar;
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The catalog path escaped its storage directory.");
        }

        return path;
    }

    private static string CreateSafeSuffix(Domain.Models.DriverCatalogManifest manifest)
    {
        // Keeps only ASCII letters, digits, '-' and '.', up to 64 characters. For example, "v1.2
        // rc/3" becomes "v1.2rc3".
        string version = new string(
            manifest.CatalogVersion
                .Where(character => char.IsAsciiLetterOrDigit(character)
                    || character is '-' or '.')
                .Take(64)
                .ToArray());
        if (version.Length == 0)
        {
            throw new InvalidDataException("The catalog version is invalid.");
        }

        // Up to 12 hash characters are appended in lowercase. A shorter hash is used whole.
        return version + "-" + manifest.UncompressedSha256[..Math.Min(12, manifest.UncompressedSha256.Length)]
            .ToLowerInvariant();
    }

    private static async Task<bool> HasExpectedDatabaseHashAsync(
        string databasePath,
        string expectedHex,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expectedHex) || expectedHex.Length != 64)
        {
            return false;
        }

        try
        {
            // The file is streamed through the hash rather than loaded into memory. FileShare.Read
            // lets other readers keep the file open.
            await using FileStream stream = new(
                databasePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                useAsync: true);
            byte[] actual = await SHA256.HashDataAsync(stream, cancellationToken);
            byte[] expected = Convert.FromHexString(expectedHex);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Delete failures are swallowed so that cleanup in a finally block cannot hide the original
    /// exception or fail an activation that succeeded.
    /// </summary>
    private static void DeleteTemporaryFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The shape of active.json.
    /// </summary>
    private sealed record ActivePointer(string DatabaseFileName, string ManifestFileName);
}
