/*
 * Tests the Steam library scan against manifests and install folders built in a temp folder. One
 * test checks which executable becomes the game's process. The other checks that an unreadable
 * manifest is skipped without losing the other games.
 */
using Zenrevio.Infrastructure.Windows.Services;
using Zenrevio.Tests.Infrastructure;

namespace Zenrevio.Tests.Games;

public sealed class GameLibraryServiceTests
{
    [Fact]
    public void SteamManifestGivesTheGameWithItsLargestNonHelperExecutable()
    {
        using var folder = new TempFolder();
        var steamApps = Directory.CreateDirectory(folder.Combine("steamapps")).FullName;
        // The manifest gives the app id, the name and the install folder, which is looked up under
        // steamapps/common.
        File.WriteAllText(Path.Combine(steamApps, "appmanifest_730.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"730\"\n\t\"name\"\t\t\"Counter-Strike 2\"\n\t\"installdir\"\t\t\"CS\"\n}\n");
        var install = Path.Combine(steamApps, "common", "CS");
        var bin = Directory.CreateDirectory(Path.Combine(install, "game", "bin", "win64")).FullName;
        // Sizes 100, 10 and 1000: the uninstaller is the largest but is left out as a helper, so
        // the nested cs2 wins over the launcher and is reported without its extension.
        File.WriteAllBytes(Path.Combine(bin, "cs2.exe"), new byte[100]);
        File.WriteAllBytes(Path.Combine(install, "launcher.exe"), new byte[10]);
        File.WriteAllBytes(Path.Combine(install, "unins000.exe"), new byte[1000]);

        var game = Assert.Single(GameLibraryService.ScanSteamLibrary(folder.Path));

        Assert.Equal(new("steam:730", "Counter-Strike 2", "Steam", install, "cs2"), game);
    }

    [Fact]
    public void AManifestThatSteamHoldsOpenIsSkippedAndTheOthersAreStillRead()
    {
        using var folder = new TempFolder();
        var steamApps = Directory.CreateDirectory(folder.Combine("steamapps")).FullName;
        File.WriteAllText(Path.Combine(steamApps, "appmanifest_10.acf"), "\"appid\" \"10\"\n\"installdir\" \"Old\"\n");
        File.WriteAllText(Path.Combine(steamApps, "appmanifest_20.acf"), "\"appid\" \"20\"\n\"installdir\" \"New\"\n");
        // Opening the manifest with FileShare.None blocks any reader until the test ends.
        using var rewriting = new FileStream(Path.Combine(steamApps, "appmanifest_10.acf"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var game = Assert.Single(GameLibraryService.ScanSteamLibrary(folder.Path));

        Assert.Equal("steam:20", game.Id);
    }
}
