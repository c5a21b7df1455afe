/*
 * Builds a hardware-ID catalog from the text of Windows INF files. Directories are searched
 * recursively for .inf files, and each line shaped like a model entry yields candidate hardware
 * IDs. IDs that pass a strict format check are gathered into one case-insensitive set, each with a
 * low-priority flag. The set is sorted ordinally, and each ID becomes one package and one mapping.
 * The package ID is a hash of the hardware ID, and the link is a Microsoft Update Catalog search
 * for it.
 */
namespace Zenrevio.Infrastructure.Windows.Services;

using System.Security.Cryptography;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

/// <summary>
/// Imports Windows-owned hardware identifiers without copying driver packages.
/// </summary>
public static class WindowsInfHardwareIdImporter
{
    /// <summary>
    /// An ID is accepted only when the text before its single backslash is one of these
    /// enumerators.
    /// </summary>
    private static readonly HashSet<string> SupportedEnumerators = new(StringComparer.OrdinalIgnoreCase)
    {
        "ACPI", "BTH", "BTHENUM", "DISPLAY", "HDAUDIO", "HID", "IDE", "INTELAUDIO",
        "MF", "MONITOR", "NVME", "PCI", "PCMCIA", "PRINTENUM", "ROOT", "SCSI", "SD",
        "SDIO", "SERENUM", "SWC", "UEFI", "USB", "USBDEVICE", "USBPRINT", "USBSTOR",
    };

    private static readonly Uri MicrosoftCatalogBaseUri =
        new("https://www.catalog.update.microsoft.com/Search.aspx");

    /// <summary>
    /// A minimumMappings of 0 permits an empty result. Null entries in infContents are parsed as
    /// empty text.
    /// </summary>
    public static HardwareIdCatalogImportResult Import(
        IEnumerable<string> infContents,
        DateTimeOffset snapshotUtc,
        int minimumMappings = 1)
    {
        ArgumentNullException.ThrowIfNull(infContents);
        if (minimumMappings < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumMappings));
        }

        var identifiers = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var content in infContents)
        {
            ParseInf(content ?? string.Empty, identifiers);
        }

        // Ordinal sorting makes the output arrays independent of the order in which files were
        // read.
        var orderedIdentifiers = identifiers.OrderBy(entry => entry.Key, StringComparer.Ordinal).ToArray();
        if (orderedIdentifiers.Length < minimumMappings)
        {
            throw new InvalidDataException(
                $"Only {orderedIdentifiers.Length:N0} verified Windows INF hardware mappings were found; {minimumMappings:N0} are required.");
        }

        var packages = new DriverCatalogPackage[orderedIdentifiers.Length];
        var mappings = new DriverCatalogMapping[orderedIdentifiers.Length];
        for (var index = 0; index < orderedIdentifiers.Length; index++)
        {
            var identifier = orderedIdentifiers[index].Key;
            // The package ID depends only on the uppercased hardware ID, so the same ID yields the
            // same package on every import.
            var packageId = CreatePackageId(identifier);
            packages[index] = new DriverCatalogPackage(
                packageId,
                "Windows DriverStore",
                identifier[..identifier.IndexOf('\\')],
                string.Empty,
                snapshotUtc.ToUniversalTime(),
                WindowsSupportPolicy.MinimumBuild,
                null,
                "x64",
                CreateMicrosoftCatalogUri(identifier),
                string.Empty,
                0,
                "",
                DriverCatalogSourceKind.MicrosoftUpdateCatalog,
                DriverCatalogReleaseState.Unknown,
                false,
                false,
                [],
                false);
            mappings[index] = new DriverCatalogMapping(
                identifier,
                packageId,
                orderedIdentifiers[index].Value);
        }

        // IDs are already uppercase, so ordinal StartsWith is enough. Because the prefix includes
        // the backslash, "USBSTOR\..." is not counted as USB.
        return new(
            packages,
            mappings,
            orderedIdentifiers.Count(entry => entry.Key.StartsWith(@"PCI\", StringComparison.Ordinal)),
            orderedIdentifiers.Count(entry => entry.Key.StartsWith(@"USB\", StringComparison.Ordinal)));
    }

    public static HardwareIdCatalogImportResult ImportDirectory(
        string directoryPath,
        DateTimeOffset snapshotUtc,
        int minimumMappings = 1) =>
        ImportDirectories([directoryPath], snapshotUtc, minimumMappings);

    /// <summary>
    /// Every path is validated eagerly through ToArray, so a missing directory throws before any
    /// INF is read. Duplicate paths are removed case-insensitively. A nested directory listed
    /// beside its parent is read twice, but Import's dictionary merges the repeated IDs.
    /// </summary>
    public static HardwareIdCatalogImportResult ImportDirectories(
        IEnumerable<string> directoryPaths,
        DateTimeOffset snapshotUtc,
        int minimumMappings = 1)
    {
        ArgumentNullException.ThrowIfNull(directoryPaths);
        return Import(
            directoryPaths
                .Select(path =>
                {
                    ArgumentException.ThrowIfNullOrWhiteSpace(path);
                    var fullPath = Path.GetFullPath(path);
                    if (!Directory.Exists(fullPath))
                    {
                        throw new DirectoryNotFoundException(
                            "Windows INF source directory was not found: " + fullPath);
                    }

                    return fullPath;
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
                .SelectMany(ReadInfFiles),
            snapshotUtc,
            minimumMappings);
    }

    /// <summary>
    /// Reads files lazily, one at a time. A file that cannot be read is skipped without stopping
    /// the import.
    /// </summary>
    private static IEnumerable<string> ReadInfFiles(string directoryPath)
    {
        foreach (var path in Directory.EnumerateFiles(
            directoryPath,
            "*.inf",
            SearchOption.AllDirectories))
        {
            string content;
            try
            {
                content = File.ReadAllText(path);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            yield return content;
        }
    }

    /// <summary>
    /// Only lines with text before '=' and at least one comma after it are parsed. Candidate 0 is
    /// the install section and is skipped. For "%Dev% = Inst, PCI\VEN_1&amp;DEV_2, PCI\CC_0300",
    /// the first ID gets false (primary) and the second gets true (low priority).
    /// </summary>
    private static void ParseInf(string content, IDictionary<string, bool> entries)
    {
        using var reader = new StringReader(content);
        while (reader.ReadLine() is { } rawLine)
        {
            var withoutComment = rawLine.Split(';', 2)[0].Trim();
            var assignment = withoutComment.IndexOf('=');
            if (assignment <= 0 || withoutComment.IndexOf(',', assignment + 1) < 0)
            {
                continue;
            }

            var candidates = withoutComment[(assignment + 1)..]
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (var index = 1; index < candidates.Length; index++)
            {
                // Quotes are stripped and the ID uppercased, so dictionary keys and hash inputs
                // are normalized.
                var identifier = candidates[index].Trim().Trim('"').ToUpperInvariant();
                if (!IsSupportedHardwareId(identifier))
                {
                    continue;
                }

                var lowPriority = index > 1;
                if (entries.TryGetValue(identifier, out var existing))
                {
                    // An ID stays low priority only if every occurrence was low priority. A single
                    // primary occurrence fixes it at false.
                    entries[identifier] = existing && lowPriority;
                }
                else
                {
                    entries.Add(identifier, lowPriority);
                }
            }
        }
    }

    /// <summary>
    /// Requires a length of 4 to 256, no '%' token, exactly one backslash, a known enumerator and a
    /// non-empty remainder. Outside UEFI the remainder may contain only ASCII letters, digits,
    /// '&amp;', '-', '.' and '_'. So "USB\VID_046D&amp;PID_C52B" passes, while
    /// "HID\VID_1&amp;COL01\X" fails on its second backslash.
    /// </summary>
    private static bool IsSupportedHardwareId(string value)
    {
        if (value.Length is < 4 or > 256
            || value.Contains('%')
            || char.IsWhiteSpace(value[0]))
        {
            return false;
        }

        var separator = value.IndexOf('\\');
        if (separator <= 0 || value.IndexOf('\\', separator + 1) >= 0
            || !SupportedEnumerators.Contains(value[..separator]))
        {
            return false;
        }

        var identifier = value.AsSpan(separator + 1);
        if (identifier.IsEmpty)
        {
            return false;
        }

        if (value.AsSpan(0, separator).Equals("UEFI", StringComparison.OrdinalIgnoreCase))
        {
            return IsUefiFirmwareResource(identifier);
        }

        foreach (var character in identifier)
        {
            if (!char.IsAsciiLetterOrDigit(character)
                && character is not ('&' or '-' or '.' or '_'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Expects "RES_{" (5 chars), then a 36-char hyphenated GUID, then "}" at index 41, for 42
    /// chars in all. An optional "&amp;REV_" may follow with 1 to 8 hex digits, which is why the
    /// suffix length runs from 6 to 13.
    /// </summary>
    private static bool IsUefiFirmwareResource(ReadOnlySpan<char> identifier)
    {
        if (identifier.Length < 42
            || !identifier.StartsWith("RES_{", StringComparison.OrdinalIgnoreCase)
            || identifier[41] != '}'
            || !Guid.TryParseExact(identifier.Slice(5, 36), "D", out _))
        {
            return false;
        }

        var suffix = identifier[42..];
        if (suffix.IsEmpty)
        {
            return true;
        }

        if (!suffix.StartsWith("&REV_", StringComparison.OrdinalIgnoreCase)
            || suffix.Length is < 6 or > 13)
        {
            return false;
        }

        var revision = suffix[5..];
        for (var index = 0; index < revision.Length; index++)
        {
            if (!char.IsAsciiHexDigit(revision[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps the first 12 bytes of SHA-256 as 24 lowercase hex characters, giving a 28-character
    /// ID.
    /// </summary>
    private static string CreatePackageId(string hardwareId)
    {
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(hardwareId));
        return "muc-" + Convert.ToHexString(hash.AsSpan(0, 12)).ToLowerInvariant();
    }

    /// <summary>
    /// EscapeDataString encodes the backslash and ampersand, so "PCI\VEN_1&amp;DEV_2" becomes
    /// "q=PCI%5CVEN_1%26DEV_2".
    /// </summary>
    private static Uri CreateMicrosoftCatalogUri(string hardwareId) =>
        new UriBuilder(MicrosoftCatalogBaseUri)
        {
            Query = "q=" + Uri.EscapeDataString(hardwareId),
        }.Uri;
}
