/*
 * Builds a signed driver catalog release. Packages and mappings are validated before any file is
 * touched, then written to a SQLite database. The database bytes are Brotli-compressed and
 * described by a manifest holding the mapping count, the archive size, the SHA-256 of both the
 * archive and the raw database, and an ECDSA signature. The archive and the indented JSON manifest
 * are written last. DriverCatalogBuildPolicy restricts package links to HTTPS on a fixed set of
 * vendor domains.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

public sealed record DriverCatalogBuildResult(
    DriverCatalogManifest Manifest,
    string DatabasePath,
    string ArchivePath,
    string ManifestPath);

public static class DriverCatalogArchiveBuilder
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static async Task<DriverCatalogBuildResult> BuildAsync(
        string outputDirectory,
        string catalogVersion,
        string minimumAppVersion,
        IEnumerable<DriverCatalogPackage> packages,
        IEnumerable<DriverCatalogMapping> mappings,
        ECDsa signer,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signer);
        // The sequences are materialised once, so validation and database creation see the same
        // items and can count them.
        var packageArray = packages.ToArray();
        var mappingArray = mappings.ToArray();
        Validate(packageArray, mappingArray);

        outputDirectory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(outputDirectory);
        var databasePath = Path.Combine(outputDirectory, "catalog.sqlite");
        var archivePath = Path.Combine(outputDirectory, "catalog.sqlite.br");
        var manifestPath = Path.Combine(outputDirectory, "manifest.json");

        await SqliteDriverCatalogRepository.CreateAsync(
            databasePath, packageArray, mappingArray, cancellationToken);
        var database = await File.ReadAllBytesAsync(databasePath, cancellationToken);
        // The inner block disposes the Brotli stream before ToArray, which flushes its final
        // compressed data; leaveOpen keeps the memory stream usable afterwards.
        using var output = new MemoryStream();
        {
            await using var brotli = new BrotliStream(output, CompressionLevel.SmallestSize, leaveOpen: true);
            await brotli.WriteAsync(database, cancellationToken);
        }
        var compressed = output.ToArray();
        // The signature field starts empty and is filled only after signing; the hashes are
        // upper-case hex from Convert.ToHexString.
        var unsigned = new DriverCatalogManifest(DriverCatalogArchivePolicy.SupportedSchemaVersion, catalogVersion, DateTimeOffset.UtcNow,
            minimumAppVersion, mappingArray.Length, compressed.LongLength,
            Convert.ToHexString(SHA256.HashData(compressed)),
            Convert.ToHexString(SHA256.HashData(database)),
            string.Empty);
        // The signature is computed over the unsigned manifest and attached as a record copy,
        // leaving the other fields unchanged.
        var manifest = unsigned with { Signature = DriverCatalogSignaturePolicy.Sign(unsigned, signer) };
        await File.WriteAllBytesAsync(archivePath, compressed, cancellationToken);
        await File.WriteAllTextAsync(
            manifestPath, JsonSerializer.Serialize(manifest, JsonOptions), cancellationToken);
        return new DriverCatalogBuildResult(manifest, databasePath, archivePath, manifestPath);
    }

    private static void Validate(
        IReadOnlyList<DriverCatalogPackage> packages,
        IReadOnlyList<DriverCatalogMapping> mappings)
    {
        // An empty package or mapping list is rejected outright rather than producing an empty
        // catalog.
        if (packages.Count == 0 || mappings.Count == 0)
        {
            throw new InvalidDataException("A catalog requires at least one package and mapping.");
        }

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in packages)
        {
            // Package IDs are compared case-insensitively, so "Pkg1" and "pkg1" count as
            // duplicates; a link outside the official domains or a state other than Approved also
            // fails.
            if (string.IsNullOrWhiteSpace(package.Id) || !ids.Add(package.Id) ||
                !DriverCatalogBuildPolicy.IsOfficialSource(package.OfficialUri) ||
                package.State != DriverCatalogReleaseState.Approved)
            {
                throw new InvalidDataException("The catalog contains an invalid or unapproved package.");
            }
            // Direct packages need a positive size, a 64-character hash (the hex length of
            // SHA-256) and an expected signer.
            if (package.SourceKind == DriverCatalogSourceKind.DirectPackage &&
                (package.SizeBytes <= 0 || package.Sha256.Length != 64 ||
                 string.IsNullOrWhiteSpace(package.ExpectedSigner)))
            {
                throw new InvalidDataException("A direct driver package requires size, hash and signer metadata.");
            }
        }

        var seenMappings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mapping in mappings)
        {
            var hardwareId = DriverCatalogMatcher.NormalizeHardwareId(mapping.HardwareId);
            // The key joins the normalised hardware ID, package ID and compatibility flag with
            // newlines. The same ID can therefore map to one package once as compatible and once
            // as exact, but not twice the same way.
            var key = $"{hardwareId}\n{mapping.PackageId}\n{mapping.IsCompatibleId}";
            // A blank normalised ID, a package ID not declared above (case-insensitive) or a
            // repeated key all fail.
            if (hardwareId.Length == 0 || !ids.Contains(mapping.PackageId) || !seenMappings.Add(key))
            {
                throw new InvalidDataException("The catalog contains an invalid or duplicate hardware mapping.");
            }
        }
    }
}

/// <summary>Which links a driver catalog may carry and the program may open: HTTPS on a hardware or Windows vendor's own domain.</summary>
public static class DriverCatalogBuildPolicy
{
    private static readonly string[] OfficialDomains =
    [
        "microsoft.com", "windowsupdate.com", "intel.com", "amd.com", "nvidia.com", "realtek.com",
        "qualcomm.com", "mediatek.com", "broadcom.com", "marvell.com", "synaptics.com", "logitech.com",
        "dell.com", "hp.com", "lenovo.com", "asus.com", "acer.com", "msi.com", "gigabyte.com",
        "asrock.com", "samsung.com"
    ];

    public static bool IsOfficialSource(Uri? uri)
    {
        // Only absolute HTTPS links on the default port with no user info in the URL are
        // considered.
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0 || !uri.IsDefaultPort)
        {
            return false;
        }

        // IdnHost yields the ASCII host form, and the trailing dot is trimmed so "intel.com."
        // matches. A match needs the exact domain or a dot before it: "downloads.intel.com"
        // passes, "notintel.com" fails.
        string host = uri.IdnHost.TrimEnd('.');
        return OfficialDomains.Any(domain => host.Equals(domain, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }
}
