/*
 * Tests the signed driver catalog end to end. Packages and hardware-id mappings are built into an
 * archive signed with an ECDSA P-256 key. The catalog is activated from a packaged folder and
 * matched against installed devices. Tampered, unsigned or foreign-signed catalogs are refused.
 * Hardware ids are imported from pci.ids, usb.ids and INF text and merged with curated packages.
 * The builder writes into the same "packaged" folder the service is later given, and the service
 * keeps its own state under "storage".
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.Infrastructure;

public sealed class DriverCatalogTests
{
    private const string IntelDisplayId = @"PCI\VEN_8086&DEV_A780";

    /// <summary>
    /// Matches the running machine so a built package passes the architecture rule: X64 becomes
    /// "x64", and any other value becomes its lowercase enum name, for example Arm64 gives "arm64".
    /// </summary>
    private static readonly string Architecture = RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64
        ? "x64"
        : RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// An approved official-installer package at version 31.0.101.5000; tests change the
    /// architecture, minimum build or single fields with a with-expression.
    /// </summary>
    private static DriverCatalogPackage IntelPackage(string architecture = "x64", int minimumBuild = 19044) => new(
        "intel-display", "Intel", "Display", "31.0.101.5000", new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero),
        minimumBuild, null, architecture, new Uri("https://www.intel.com/content/www/us/en/download/785597.html"),
        new string('A', 64), 1_000_000, "Intel Corporation", DriverCatalogSourceKind.OfficialInstaller,
        DriverCatalogReleaseState.Approved, true, false, [], false);

    [Fact]
    public async Task ABuiltCatalogIsActivatedFromThePackagedFolderAndMatchesAnOlderDriver()
    {
        using var folder = new TempFolder();
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Build 0 lets the device of this (non-Windows) machine pass the Windows-build rule.
        await DriverCatalogArchiveBuilder.BuildAsync(folder.Combine("packaged"), "1.2.0", "0.14.0",
            [IntelPackage(Architecture, minimumBuild: 0)], [new DriverCatalogMapping(IntelDisplayId, "intel-display", false)],
            signer, CancellationToken.None);
        // The service trusts only the PEM public key of the key that signed the build.
        var service = new WindowsDriverCatalogService(
            folder.Combine("storage"), folder.Combine("packaged"), signer.ExportSubjectPublicKeyInfoPem(), new HttpClient());

        var status = await service.GetStatusAsync(CancellationToken.None);
        // The first device runs 31.0.101.4000, older than the package, and reaches the mapping
        // through its second hardware id. The second already runs 31.0.101.5000, so only the first
        // appears in the result, keyed by device instance id.
        var matches = await service.MatchAsync(
        [
            new DriverInfo(@"PCI\VEN_8086&DEV_A780&SUBSYS_00000000\3&1&0&10", "Intel UHD", "31.0.101.4000", null,
                HardwareIds: [IntelDisplayId + "&SUBSYS_00000000", IntelDisplayId]),
            new DriverInfo(@"PCI\VEN_8086&DEV_A780\3&1&0&11", "Intel UHD (current)", "31.0.101.5000", null, HardwareIds: [IntelDisplayId])
        ], CancellationToken.None);

        Assert.Equal((DriverCatalogState.Ready, "1.2.0", 1), (status.State, status.CatalogVersion, status.EntryCount));
        var match = Assert.Single(matches);
        Assert.Equal(@"PCI\VEN_8086&DEV_A780&SUBSYS_00000000\3&1&0&10", match.Key);
        Assert.Equal(("intel-display", DriverCatalogMatchKind.ExactHardwareId), (match.Value.Package.Id, match.Value.MatchKind));
        Assert.True(DriverCatalogBuildPolicy.IsOfficialSource(match.Value.Package.OfficialUri));
    }

    [Theory]
    [InlineData("tampered-archive")]
    [InlineData("foreign-key")]
    [InlineData("unsigned")]
    public async Task ACatalogThatFailsItsSignatureOrHashIsRefused(string fault)
    {
        using var folder = new TempFolder();
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var built = await DriverCatalogArchiveBuilder.BuildAsync(folder.Combine("packaged"), "1.0.0", "0.14.0",
            [IntelPackage()], [new DriverCatalogMapping(IntelDisplayId, "intel-display", false)], signer, CancellationToken.None);
        // Three faults: flipping every bit of the archive's last byte breaks its hash, a manifest
        // rewritten without a signature is unsigned, and "foreign-key" verifies with an unrelated
        // key.
        if (fault == "tampered-archive")
        {
            var archive = await File.ReadAllBytesAsync(built.ArchivePath);
            archive[^1] ^= 0xFF;
            await File.WriteAllBytesAsync(built.ArchivePath, archive);
        }
        else if (fault == "unsigned")
        {
            // Web defaults serialize with camelCase names, and that is the form the manifest is
            // read in.
            await File.WriteAllTextAsync(built.ManifestPath, System.Text.Json.JsonSerializer.Serialize(
                built.Manifest with { Signature = null }, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)));
        }

        var publicKey = (fault == "foreign-key" ? other : signer).ExportSubjectPublicKeyInfoPem();
        var service = new WindowsDriverCatalogService(folder.Combine("storage"), folder.Combine("packaged"), publicKey, new HttpClient());

        Assert.Equal(DriverCatalogState.Invalid, (await service.GetStatusAsync(CancellationToken.None)).State);
        // A refused catalog must leave no active.json in storage, so nothing is activated.
        Assert.False(File.Exists(folder.Combine("storage", "active.json")));
    }

    [Fact]
    public async Task ACorruptPackagedManifestOrAnEmptyRemoteManifestFailsSoftly()
    {
        using var folder = new TempFolder();
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(folder.Combine("packaged"));
        // A packaged manifest that is not JSON; the remote handler answers with the JSON literal
        // null.
        await File.WriteAllTextAsync(folder.Combine("packaged", "manifest.json"), "{ not json");
        var service = new WindowsDriverCatalogService(folder.Combine("storage"), folder.Combine("packaged"),
            signer.ExportSubjectPublicKeyInfoPem(), new HttpClient(new OneDriveSetupProfileServiceTests.CloudHandler(body: "null")),
            new Uri("https://catalog.example/"));

        // With no usable catalog, matching returns an empty result instead of throwing, and a
        // forced refresh reports catalog-update-failed.
        Assert.Empty(await service.MatchAsync([new DriverInfo(IntelDisplayId + @"\3&1&0&10", "Intel UHD", "31.0.101.4000", null)], CancellationToken.None));
        Assert.Equal("catalog-update-failed", (await service.RefreshAsync(true, CancellationToken.None)).StatusCode);
    }

    [Fact]
    public async Task BuildingRefusesAnUnofficialSourceOrADirectPackageWithoutItsHash()
    {
        using var folder = new TempFolder();
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        DriverCatalogMapping[] mappings = [new(IntelDisplayId, "intel-display", false)];

        // The host only ends in "intel.com" inside another domain, so the source is not official;
        // the second call gives a direct INF package an empty hash.
        await Assert.ThrowsAsync<InvalidDataException>(() => DriverCatalogArchiveBuilder.BuildAsync(folder.Path, "1", "1",
            [IntelPackage() with { OfficialUri = new Uri("https://intel.com.example.net/driver.exe") }], mappings, signer, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => DriverCatalogArchiveBuilder.BuildAsync(folder.Path, "1", "1",
            [IntelPackage() with { SourceKind = DriverCatalogSourceKind.DirectInfPackage, Sha256 = "" }], mappings, signer, CancellationToken.None));
    }

    [Fact]
    public async Task ImportedHardwareIdsBuildIntoTheCatalogAndPointAMissingDriverToTheMicrosoftCatalog()
    {
        // Vendor 8086 with device a780 gives one PCI id, and its subsystem line "1028 0b1a" gives
        // a second one in the form SUBSYS_0B1A1028 (device before vendor); the USB file gives one
        // id.
        const string pciIds = "# pci.ids\n8086  Intel Corporation\n\ta780  Raptor Lake-S GT1\n\t\t1028 0b1a  Dell subsystem\n";
        const string usbIds = "046d  Logitech, Inc.\n\tc52b  Unifying Receiver\n";
        // The Dev line gives a device id and a class id, and the class id is kept as a compatible
        // id; the FOO\BAR entry is not imported.
        const string inf = "[Intel.NTamd64]\n%Dev% = Install, PCI\\VEN_8086&DEV_7A50, PCI\\CC_0403 ; audio\n%Bad% = Install, FOO\\BAR\n";
        var snapshot = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

        var imported = HardwareIdCatalogImporter.Import(pciIds, usbIds, snapshot);
        var infImported = WindowsInfHardwareIdImporter.Import([inf], snapshot);
        var merged = DriverCatalogInputMerger.Merge(
            [IntelPackage()], [new DriverCatalogMapping(IntelDisplayId, "intel-display", false)], imported);

        Assert.Equal((2, 1), (imported.PciMappingCount, imported.UsbMappingCount));
        Assert.Contains(imported.Mappings, mapping => mapping.HardwareId == @"PCI\VEN_8086&DEV_A780&SUBSYS_0B1A1028");
        Assert.Equal([(@"PCI\CC_0403", true), (@"PCI\VEN_8086&DEV_7A50", false)],
            infImported.Mappings.Select(mapping => (mapping.HardwareId, mapping.IsCompatibleId)));
        // The curated package keeps its exact id; the imported reference for the same id is dropped.
        Assert.Equal("intel-display", merged.Mappings.Single(mapping => mapping.HardwareId == IntelDisplayId).PackageId);

        using var folder = new TempFolder();
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var built = await DriverCatalogArchiveBuilder.BuildAsync(folder.Path, "2.0.0", "0.14.0",
            merged.Packages, merged.Mappings, signer, CancellationToken.None);
        await using var repository = new SqliteDriverCatalogRepository(built.DatabasePath);
        // Builds a device whose instance id extends its only hardware id, on build 22631 and x64,
        // with the installed driver version as given.
        DriverCatalogDevice Device(string id, string? version) => new(id + @"\6&1&0&1", [id], [], version, 22631, "x64", []);

        var missing = await repository.MatchAsync(Device(@"USB\VID_046D&PID_C52B", null), CancellationToken.None);
        var installed = await repository.MatchAsync(Device(@"USB\VID_046D&PID_C52B", "1.0.0.0"), CancellationToken.None);

        // Three mappings remain: two PCI and one USB id are imported, and the curated package
        // replaces the imported reference for its own id.
        Assert.Equal(3, await repository.GetMappingCountAsync(CancellationToken.None));
        Assert.NotNull(missing);
        Assert.Equal("www.catalog.update.microsoft.com", missing.Package.OfficialUri.Host);
        Assert.True(DriverCatalogBuildPolicy.IsOfficialSource(missing.Package.OfficialUri));
        Assert.Null(installed);
    }

    /// <summary>
    /// Only https counts, on the vendor's domain or a subdomain of it. User info or a non-default
    /// port disqualifies an otherwise valid vendor host.
    /// </summary>
    [Theory]
    [InlineData("https://www.intel.com/download/1.html", true)]
    [InlineData("https://catalog.update.microsoft.com/Search.aspx?q=x", true)]
    [InlineData("http://www.intel.com/download/1.html", false)]
    [InlineData("https://intel.com.example.net/driver.exe", false)]
    [InlineData("https://notintel.com/driver.exe", false)]
    [InlineData("https://user@www.amd.com/driver.exe", false)]
    [InlineData("https://www.amd.com:8443/driver.exe", false)]
    public void OnlyHttpsLinksOnAVendorsOwnDomainAreOfficial(string uri, bool official)
    {
        Assert.Equal(official, DriverCatalogBuildPolicy.IsOfficialSource(new Uri(uri)));
    }
}
