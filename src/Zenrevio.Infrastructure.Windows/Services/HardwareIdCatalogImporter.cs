/*
 * Turns PCI and USB ID listing text into Windows hardware-ID strings, then builds one reference
 * package and one mapping per unique ID. Import fills a single case-insensitive dictionary from
 * the PCI text first and the USB text second, so the PCI count is the dictionary size taken
 * between the two passes. Entries are sorted ordinally, and each gets a hash-derived package ID
 * and a catalog search link. Merge places curated mappings ahead of imported ones, drops
 * unreferenced packages and recounts PCI and USB IDs by prefix.
 */
using System.Security.Cryptography;
using System.Text;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Import fills the counts from the two parse passes, while Merge recounts them from the
/// hardware-ID prefixes.
/// </summary>
public sealed record HardwareIdCatalogImportResult(
    IReadOnlyList<DriverCatalogPackage> Packages,
    IReadOnlyList<DriverCatalogMapping> Mappings,
    int PciMappingCount,
    int UsbMappingCount);

/// <summary>
/// Imports separate PCI and USB identity sources into one catalog.
/// Microsoft Catalog search links expose the operating system's original hardware-ID key for manual review.
/// </summary>
public static class HardwareIdCatalogImporter
{
    private static readonly Uri MicrosoftCatalogBaseUri = new("https://www.catalog.update.microsoft.com/Search.aspx");

    public static HardwareIdCatalogImportResult Import(
        string pciIds,
        string usbIds,
        DateTimeOffset snapshotUtc,
        int minimumMappings = 1)
    {
        // Zero lets an empty import succeed; the default of 1 rejects input that yields no IDs.
        if (minimumMappings < 0) throw new ArgumentOutOfRangeException(nameof(minimumMappings));
        var sourceEntries = new Dictionary<string, SourceEntry>(StringComparer.OrdinalIgnoreCase);
        // A null source is parsed as empty text and adds no entries.
        ParsePci(pciIds ?? string.Empty, sourceEntries);
        var pciCount = sourceEntries.Count;
        ParseUsb(usbIds ?? string.Empty, sourceEntries);
        // The ordinal sort gives a stable output order whatever order the source lines came in.
        var orderedEntries = sourceEntries.Values.OrderBy(static entry => entry.HardwareId, StringComparer.Ordinal).ToArray();
        // For example, if both inputs are empty and minimumMappings is 1, then 0 < 1 and the
        // import throws.
        if (orderedEntries.Length < minimumMappings)
            throw new InvalidDataException($"Only {orderedEntries.Length:N0} verified hardware mappings were found; {minimumMappings:N0} are required.");

        var packages = new DriverCatalogPackage[orderedEntries.Length];
        var mappings = new DriverCatalogMapping[orderedEntries.Length];
        for (var index = 0; index < orderedEntries.Length; index++)
        {
            var entry = orderedEntries[index];
            // The package ID depends only on the hardware ID, so the same ID yields the same
            // package ID on every import.
            var packageId = CreatePackageId(entry.HardwareId);
            packages[index] = new DriverCatalogPackage(packageId, entry.Manufacturer, entry.DeviceClass,
                string.Empty, snapshotUtc.ToUniversalTime(), WindowsSupportPolicy.MinimumBuild, null, "x64",
                CreateMicrosoftCatalogUri(entry.HardwareId), string.Empty, 0L, string.Empty,
                DriverCatalogSourceKind.HardwareIdReference, DriverCatalogReleaseState.Unknown,
                false, false, Array.Empty<string>(), false);
            // Each mapping points to the package built for it at the same index, one to one.
            mappings[index] = new DriverCatalogMapping(entry.HardwareId, packageId, false);
        }

        return new HardwareIdCatalogImportResult(packages, mappings, pciCount, orderedEntries.Length - pciCount);
    }

    private static void ParsePci(string content, IDictionary<string, SourceEntry> entries)
    {
        // Parser state from the most recent vendor and device lines; the device is cleared when a
        // new vendor starts, so a subsystem line cannot attach to the previous vendor's device.
        string? vendorId = null, vendorName = null, deviceId = null;
        foreach (var line in ReadLines(content))
        {
            if (TryParseRootId(line, out var parsedVendorId, out var parsedVendorName))
            {
                vendorId = parsedVendorId; vendorName = parsedVendorName; deviceId = null; continue;
            }
            // Indented lines that appear before any vendor line are skipped.
            if (vendorId is null || vendorName is null) continue;
            if (TryParseIndentedIds(line, tabs: 1, idCount: 1, out var devices))
            {
                deviceId = devices[0];
                Add(entries, $@"PCI\VEN_{vendorId}&DEV_{deviceId}", vendorName, "PCI");
            }
            else if (deviceId is not null && TryParseIndentedIds(line, tabs: 2, idCount: 2, out var subsystem))
            {
                var subSystemVendorId = subsystem[0];
                var subSystemId = subsystem[1];
                // The source lists the subsystem vendor first, but the hardware ID puts the
                // subsystem device first: vendor 8086, device 1234 and line "\t\t1028 0abc" give
                // PCI\VEN_8086&DEV_1234&SUBSYS_0ABC1028.
                Add(entries, $@"PCI\VEN_{vendorId}&DEV_{deviceId}&SUBSYS_{subSystemId}{subSystemVendorId}", vendorName, "PCI");
            }
        }
    }

    private static void ParseUsb(string content, IDictionary<string, SourceEntry> entries)
    {
        string? vendorId = null, vendorName = null;
        foreach (var line in ReadLines(content))
        {
            if (TryParseRootId(line, out var parsedVendorId, out var parsedVendorName))
            {
                vendorId = parsedVendorId; vendorName = parsedVendorName; continue;
            }
            // Only lines with exactly one tab are read, so deeper indented lines under a product
            // are ignored.
            if (vendorId is not null && vendorName is not null && TryParseIndentedIds(line, tabs: 1, idCount: 1, out var products))
                Add(entries, $@"USB\VID_{vendorId}&PID_{products[0]}", vendorName, "USB");
        }
    }

    private static IEnumerable<string> ReadLines(string content)
    {
        using var reader = new StringReader(content);
        while (reader.ReadLine() is { } line) yield return line;
    }

    private static bool TryParseRootId(string line, out string id, out string name)
    {
        id = string.Empty;
        name = string.Empty;
        // A vendor line needs four hex digits, then whitespace, then at least one more character;
        // tab-indented lines and '#' lines are rejected.
        if (line.Length < 6 || line[0] is '\t' or '#' || !IsHex4(line.AsSpan(0, 4)) || !char.IsWhiteSpace(line[4])) return false;
        id = line[..4].ToUpperInvariant();
        name = line[4..].Trim();
        // A line whose name is blank after trimming is rejected, even though id was already set.
        return name.Length > 0;
    }

    private static bool TryParseIndentedIds(string line, int tabs, int idCount, out string[] ids)
    {
        ids = [];
        // The tab count must match exactly, and each ID needs four hex digits plus a separator. A
        // one-ID line "\t1234" is 5 characters, below the minimum of 6, so it fails.
        if (line.Length < tabs + idCount * 5 || line.TakeWhile(static character => character == '\t').Count() != tabs) return false;
        // With a null separator array, Split breaks the line on any whitespace.
        var tokens = line[tabs..].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Only the leading idCount tokens must be 4-digit hex; the trailing name tokens are not
        // checked.
        if (tokens.Length < idCount || tokens.Take(idCount).Any(static token => token.Length != 4 || !IsHex4(token))) return false;
        ids = tokens.Take(idCount).Select(static token => token.ToUpperInvariant()).ToArray();
        return true;
    }

    private static bool IsHex4(ReadOnlySpan<char> value)
    {
        if (value.Length != 4) return false;
        foreach (var character in value)
        {
            if (!char.IsAsciiHexDigit(character)) return false;
        }

        return true;
    }

    /// <summary>
    /// TryAdd keeps the first entry for an ID, so a later duplicate is ignored, even if its case
    /// differs.
    /// </summary>
    private static void Add(IDictionary<string, SourceEntry> entries, string hardwareId, string manufacturer, string deviceClass) =>
        entries.TryAdd(hardwareId, new SourceEntry(hardwareId, manufacturer, deviceClass));

    private static string CreatePackageId(string hardwareId)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(hardwareId));
        // The first 12 hash bytes become 24 lowercase hex characters, giving a 28-character ID
        // that starts with "muc-".
        return "muc-" + Convert.ToHexString(hash.AsSpan(0, 12)).ToLowerInvariant();
    }

    private static Uri CreateMicrosoftCatalogUri(string hardwareId)
    {
        // Escaping encodes the backslash and ampersand in the ID, so the ID cannot split the query
        // string.
        var builder = new UriBuilder(MicrosoftCatalogBaseUri)
        {
            Query = "q=" + Uri.EscapeDataString(hardwareId)
        };
        return builder.Uri;
    }

    private sealed record SourceEntry(string HardwareId, string Manufacturer, string DeviceClass);
}

public static class DriverCatalogInputMerger
{
    /// <summary>
    /// Keeps curated catalogue packages and merges imported hardware-ID package references. An imported
    /// mapping cannot replace an existing exact hardware ID.
    /// </summary>
    public static HardwareIdCatalogImportResult Merge(
        IReadOnlyList<DriverCatalogPackage> preferredPackages,
        IReadOnlyList<DriverCatalogMapping> preferredMappings,
        HardwareIdCatalogImportResult imported)
    {
        ArgumentNullException.ThrowIfNull(preferredPackages);
        ArgumentNullException.ThrowIfNull(preferredMappings);
        ArgumentNullException.ThrowIfNull(imported);

        var mappings = new Dictionary<string, DriverCatalogMapping>(StringComparer.OrdinalIgnoreCase);
        foreach (var mapping in preferredMappings.Concat(imported.Mappings))
        {
            // Curated mappings are read first, so after trimming and uppercasing they win over any
            // imported mapping for the same ID.
            var hardwareId = mapping.HardwareId.Trim().ToUpperInvariant();
            mappings.TryAdd(hardwareId, mapping with { HardwareId = hardwareId });
        }

        // A package that no surviving mapping references is dropped from the merged output.
        var usedPackageIds = mappings.Values.Select(static mapping => mapping.PackageId).ToHashSet(StringComparer.Ordinal);
        // Preserve the curated package metadata if both sources hold the same package ID.
        var packages = preferredPackages.Concat(imported.Packages)
            .Where(package => usedPackageIds.Contains(package.Id))
            .GroupBy(static package => package.Id, StringComparer.Ordinal)
            .Select(static group => group.First())
            .OrderBy(static package => package.Id, StringComparer.Ordinal)
            .ToArray();
        // Grouping leaves one package per ID, so a shorter list means some mapping's package ID is
        // missing from both inputs.
        if (packages.Length != usedPackageIds.Count) throw new InvalidDataException("A merged driver catalog mapping references a missing package.");

        var orderedMappings = mappings.Values.OrderBy(static mapping => mapping.HardwareId, StringComparer.Ordinal).ToArray();
        // The counts use the normalized uppercase prefixes; an ID with any other prefix is counted
        // as neither PCI nor USB.
        var pciCount = orderedMappings.Count(static mapping => mapping.HardwareId.StartsWith(@"PCI\", StringComparison.Ordinal));
        var usbCount = orderedMappings.Count(static mapping => mapping.HardwareId.StartsWith(@"USB\", StringComparison.Ordinal));
        return new HardwareIdCatalogImportResult(packages, orderedMappings, pciCount, usbCount);
    }
}
