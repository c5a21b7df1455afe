namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Firmware facts of this PC and the vendor's own support site, when the vendor is known.</summary>
public sealed record FirmwareSupportInfo(string Model, string Bios, string BoardRevision, Uri? OfficialSupportUri, string Manufacturer);

/// <summary>Finds the PC or mainboard vendor's official support site from the system information keys.</summary>
public static class FirmwareSupportPolicy
{
    /// <summary>
    /// Order matters: the first vendor whose name matches wins; "Hewlett-Packard" and "Micro-Star"
    /// map to the same sites as HP and MSI.
    /// </summary>
    private static readonly (string Name, Uri Support)[] Vendors =
    [
        ("Dell", new("https://www.dell.com/support/home")),
        ("HP", new("https://support.hp.com/drivers")),
        ("Hewlett-Packard", new("https://support.hp.com/drivers")),
        ("Lenovo", new("https://pcsupport.lenovo.com")),
        ("ASUS", new("https://www.asus.com/support/")),
        ("Acer", new("https://www.acer.com/support")),
        ("MSI", new("https://www.msi.com/support")),
        ("Micro-Star", new("https://www.msi.com/support")),
        ("Gigabyte", new("https://www.gigabyte.com/Support")),
        ("ASRock", new("https://www.asrock.com/support/")),
        ("Microsoft", new("https://support.microsoft.com/surface")),
        ("Samsung", new("https://www.samsung.com/support/")),
        ("Razer", new("https://mysupport.razer.com"))
    ];

    // Placeholders that builders leave in SMBIOS of self-assembled PCs.
    private static readonly string[] Placeholders =
        ["System manufacturer", "System Product Name", "To be filled by O.E.M.", "Default string", "Not Applicable", "Not Specified"];

    /// <summary>
    /// Missing, blank and placeholder values count as absent; each shown field falls back to "-",
    /// and the vendor comes from the system manufacturer before the mainboard.
    /// </summary>
    public static FirmwareSupportInfo Resolve(IReadOnlyDictionary<string, string> information)
    {
        var manufacturer = Value(information, "manufacturer");
        var model = Value(information, "model");
        var board = Value(information, "baseboard");
        // A self-built PC names only its mainboard: its vendor makes the firmware.
        var vendor = Find(manufacturer) ?? Find(board);
        return new FirmwareSupportInfo(
            model ?? board ?? "-",
            Value(information, "bios") ?? "-",
            Value(information, "baseboard-version") ?? "-",
            vendor?.Support,
            manufacturer ?? vendor?.Name ?? "-");
    }

    private static (string Name, Uri Support)? Find(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // Whole words keep short names like "HP" or "MSI" from matching inside other words;
        // StartsWith still catches names such as "ASUSTeK Computer Inc.".
        var words = text.Split([' ', ',', '.', '(', ')', '/'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var vendor in Vendors)
        {
            if (words.Contains(vendor.Name, StringComparer.OrdinalIgnoreCase) || text.StartsWith(vendor.Name, StringComparison.OrdinalIgnoreCase))
            {
                return vendor;
            }
        }

        return null;
    }

    /// <summary>
    /// The value is trimmed before comparing with placeholders, case-insensitively, and is returned
    /// trimmed.
    /// </summary>
    private static string? Value(IReadOnlyDictionary<string, string> information, string key)
        => information.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) &&
           !Placeholders.Any(placeholder => value.Trim().Equals(placeholder, StringComparison.OrdinalIgnoreCase))
            ? value.Trim()
            : null;
}

/// <summary>Tells firmware offers of Windows Update apart from driver offers.</summary>
public static class FirmwareUpdatePolicy
{
    /// <summary>Windows Update files firmware under the driver class "Firmware"; UEFI capsules have UEFI\ hardware ids.</summary>
    public static bool IsFirmware(string? hardwareId, string? driverClass)
        => string.Equals(driverClass?.Trim(), "Firmware", StringComparison.OrdinalIgnoreCase) ||
           hardwareId?.TrimStart().StartsWith(@"UEFI\", StringComparison.OrdinalIgnoreCase) == true;
}
