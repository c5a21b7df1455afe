/*
 * Serves a fixed, in-memory list of WinGet packages. Package builds each entry from a WinGet id, a
 * display name, a publisher and the publisher's site, passing null as the third constructor value
 * and WinGet as the kind. The list is created once with the type, and GetCatalogAsync hands out
 * that same list on every call.
 */
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>The reviewed WinGet packages that the setup wizard and the Apps page offer.</summary>
public sealed class CuratedApplicationCatalogService : IApplicationCatalogService
{
    /// <summary>
    /// The list is built when the type initializes, so a malformed address string would make new
    /// Uri throw there and break every use of the class.
    /// </summary>
    public static IReadOnlyList<ApplicationPackage> Catalog { get; } =
    [
        Package("Google.Chrome", "Google Chrome", "Google", "https://www.google.com/chrome/"),
        Package("Mozilla.Firefox", "Mozilla Firefox", "Mozilla", "https://www.mozilla.org/firefox/"),
        Package("Brave.Brave", "Brave", "Brave Software", "https://brave.com/"),
        Package("7zip.7zip", "7-Zip", "Igor Pavlov", "https://www.7-zip.org/"),
        Package("VideoLAN.VLC", "VLC media player", "VideoLAN", "https://www.videolan.org/vlc/"),
        Package("Notepad++.Notepad++", "Notepad++", "Notepad++ Team", "https://notepad-plus-plus.org/"),
        Package("Microsoft.PowerToys", "PowerToys", "Microsoft", "https://learn.microsoft.com/windows/powertoys/"),
        Package("Microsoft.VisualStudioCode", "Visual Studio Code", "Microsoft", "https://code.visualstudio.com/"),
        Package("Valve.Steam", "Steam", "Valve", "https://store.steampowered.com/about/"),
        Package("EpicGames.EpicGamesLauncher", "Epic Games Launcher", "Epic Games", "https://store.epicgames.com/"),
        Package("GOG.Galaxy", "GOG GALAXY", "GOG", "https://www.gog.com/galaxy"),
        Package("Discord.Discord", "Discord", "Discord", "https://discord.com/"),
        Package("Spotify.Spotify", "Spotify", "Spotify", "https://www.spotify.com/"),
        Package("OBSProject.OBSStudio", "OBS Studio", "OBS Project", "https://obsproject.com/"),
        Package("Zoom.Zoom", "Zoom Workplace", "Zoom", "https://zoom.us/"),
        Package("Adobe.Acrobat.Reader.64-bit", "Adobe Acrobat Reader", "Adobe", "https://www.adobe.com/acrobat/pdf-reader.html"),
        Package("ShareX.ShareX", "ShareX", "ShareX Team", "https://getsharex.com/")
    ];

    public Task<IReadOnlyList<ApplicationPackage>> GetCatalogAsync(CancellationToken cancellationToken)
    {
        // The method is not async, so an already-cancelled token throws OperationCanceledException
        // straight to the caller rather than returning a cancelled task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Catalog);
    }

    /// <summary>
    /// The first argument is the WinGet id; the address must be absolute, or new Uri throws
    /// UriFormatException.
    /// </summary>
    private static ApplicationPackage Package(string id, string name, string publisher, string officialSource)
        => new(id, name, null, new Uri(officialSource), publisher, Kind: ApplicationPackageKind.WinGet);
}
