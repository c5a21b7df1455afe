using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.SystemServices;

public sealed class FirmwarePolicyTests
{
    [Theory]
    [InlineData("Dell Inc.", "XPS 15 9520", "Dell Inc. 1.14.0", "XPS 15 9520", "https://www.dell.com/support/home")]
    [InlineData("System manufacturer", "System Product Name", "ASUSTeK COMPUTER INC. ROG STRIX B550-F GAMING",
        "ASUSTeK COMPUTER INC. ROG STRIX B550-F GAMING", "https://www.asus.com/support/")]
    [InlineData("HP", "HP EliteBook 840 G8", "HP 8AB8", "HP EliteBook 840 G8", "https://support.hp.com/drivers")]
    [InlineData("Shipmate Computers", "Unknown box", "Foxconn 2ABF", "Unknown box", null)]
    public void ResolvesTheVendorSupportSiteFromSystemInformation(string manufacturer, string model, string board, string expectedModel, string? expectedUri)
    {
        var info = FirmwareSupportPolicy.Resolve(new Dictionary<string, string>
        {
            ["manufacturer"] = manufacturer,
            ["model"] = model,
            ["baseboard"] = board,
            ["bios"] = "AMI 1.40 (2023-05-12)",
            ["baseboard-version"] = "Rev 1.xx"
        });

        Assert.Equal(expectedModel, info.Model);
        Assert.Equal("AMI 1.40 (2023-05-12)", info.Bios);
        Assert.Equal("Rev 1.xx", info.BoardRevision);
        Assert.Equal(expectedUri, info.OfficialSupportUri?.AbsoluteUri);
    }

    [Fact]
    public void MissingInformationShowsDashes()
        => Assert.Equal(new FirmwareSupportInfo("-", "-", "-", null, "-"), FirmwareSupportPolicy.Resolve(new Dictionary<string, string>()));

    [Theory]
    [InlineData(@"UEFI\RES_{A4B1C2D3-0000-1111-2222-333344445555}", null, true)]
    [InlineData(@"PCI\VEN_8086&DEV_A0F0", "Firmware", true)]
    [InlineData(@"PCI\VEN_10DE&DEV_2484", "Display", false)]
    [InlineData("", null, false)]
    public void TellsFirmwareOffersFromDriverOffers(string hardwareId, string? driverClass, bool expected)
        => Assert.Equal(expected, FirmwareUpdatePolicy.IsFirmware(hardwareId, driverClass));
}
