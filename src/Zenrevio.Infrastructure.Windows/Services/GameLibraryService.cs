/*
 * Finds installed games from three launchers and reports each as a GameInfo whose id is a launcher
 * prefix plus the launcher's own id. ScanAsync runs on the thread pool. It scans each Steam
 * library found through the registry and libraryfolders.vdf, then the Epic manifest folder under
 * the common application data folder, then GOG's registry keys. Steam manifests name no
 * executable, so MainExecutable picks one from the install folder. Games with an empty process
 * name are dropped, and for a repeated process name the first one found wins, so Steam entries
 * beat Epic ones and Epic entries beat GOG ones.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Application.Profiles;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Installed games of Steam (library folders and app manifests), Epic Games (manifests) and GOG (registry).</summary>
[SupportedOSPlatform("windows")]
public sealed partial class GameLibraryService : IGameLibraryService
{
    /// <summary>
    /// These are matched as case-insensitive substrings of the file name, so unins000.exe, or any
    /// name containing setup, is never chosen.
    /// </summary>
    private static readonly string[] HelperExecutables = ["unins", "crash", "redist", "setup", "helper", "report"];

    /// <summary>
    /// The token stops the task only before it starts and between Steam libraries; the Epic and GOG
    /// scans always run to the end.
    /// </summary>
    public Task<IReadOnlyList<GameInfo>> ScanAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<GameInfo>>(() =>
        {
            var games = new List<GameInfo>();
            foreach (var libraryPath in SteamLibraries())
            {
                cancellationToken.ThrowIfCancellationRequested();
                games.AddRange(ScanSteamLibrary(libraryPath));
            }

            games.AddRange(ScanEpicManifests(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests")));
            games.AddRange(ScanGog());
            return games.Where(game => game.ProcessName.Length != 0).DistinctBy(game => game.ProcessName).ToArray();
        }, cancellationToken);

    /// <summary>Games of one Steam library folder, from its steamapps/appmanifest_*.acf files.</summary>
    internal static IEnumerable<GameInfo> ScanSteamLibrary(string libraryPath)
    {
        var steamApps = Path.Combine(libraryPath, "steamapps");
        if (!Directory.Exists(steamApps)) yield break;
        foreach (var manifest in Directory.EnumerateFiles(steamApps, "appmanifest_*.acf"))
        {
            string text;
            try
            {
                text = File.ReadAllText(manifest);
            }
            catch (IOException)
            {
                continue; // a manifest being rewritten by Steam
            }

            // Every quoted key/value pair in the file counts, nested ones included; keys are
            // compared lower-cased and the first occurrence wins. For "appid" "123" and
            // "installdir" "MyGame", this gives the id steam:123 and the path
            // <library>\steamapps\common\MyGame, with the name falling back to MyGame when it is
            // absent.
            var values = VdfPair().Matches(text)
                .GroupBy(match => match.Groups[1].Value.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.First().Groups[2].Value);
            // A manifest lacking either key does not describe a usable install and is skipped.
            if (!values.TryGetValue("appid", out var appId) || !values.TryGetValue("installdir", out var installDir)) continue;
            var installPath = Path.Combine(steamApps, "common", installDir);
            yield return new GameInfo("steam:" + appId, values.GetValueOrDefault("name", installDir), "Steam",
                installPath, MainExecutable(installPath));
        }
    }

    private static IEnumerable<string> SteamLibraries()
    {
        using var user = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        using var machine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
        // The per-user SteamPath is preferred; the machine-wide InstallPath under the 32-bit
        // registry view is the fallback.
        var root = (user?.GetValue("SteamPath") ?? machine?.GetValue("InstallPath")) as string;
        if (string.IsNullOrEmpty(root)) return [];
        var folders = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        // Library paths in the VDF escape their backslashes, so "D:\\Games" becomes D:\Games.
        var libraries = File.Exists(folders)
            ? VdfPair().Matches(File.ReadAllText(folders))
                .Where(match => match.Groups[1].Value.Equals("path", StringComparison.OrdinalIgnoreCase))
                .Select(match => match.Groups[2].Value.Replace(@"\\", @"\"))
            : [];
        // The root is a library too. GetFullPath normalises separators and Distinct ignores case,
        // so one folder listed twice is scanned once.
        return libraries.Prepend(root).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static IEnumerable<GameInfo> ScanEpicManifests(string manifests)
    {
        if (!Directory.Exists(manifests)) yield break;
        foreach (var file in Directory.EnumerateFiles(manifests, "*.item"))
        {
            GameInfo? game = null;
            try
            {
                // GetString throws InvalidOperationException for a property that is not a string,
                // which the catch also covers; missing properties read as empty.
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var root = document.RootElement;
                string Text(string name) => root.TryGetProperty(name, out var value) ? value.GetString() ?? string.Empty : string.Empty;
                // Only the file name of LaunchExecutable is kept and any subfolder is dropped, so
                // bin/Game.exe gives Game.exe before it is normalised.
                game = new GameInfo("epic:" + Text("AppName"), Text("DisplayName"), "Epic",
                    Text("InstallLocation"), GameProcessName.Normalize(Path.GetFileName(Text("LaunchExecutable"))));
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or IOException)
            {
                // a manifest being rewritten by the launcher
            }

            // yield return cannot sit in a try block that has a catch, so the result is carried
            // out of the try in game.
            if (game is not null) yield return game;
        }
    }

    private static IEnumerable<GameInfo> ScanGog()
    {
        // Only the 32-bit registry view is read; no key means no GOG games.
        using var gamesKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
        if (gamesKey is null) return [];
        var games = new List<GameInfo>();
        foreach (var id in gamesKey.GetSubKeyNames())
        {
            using var game = gamesKey.OpenSubKey(id);
            // Subkeys without a string exe value are skipped; the name falls back to the subkey id
            // and the path to the executable's folder.
            if (game?.GetValue("exe") is not string exe) continue;
            games.Add(new GameInfo("gog:" + id, game.GetValue("gameName") as string ?? id, "GOG",
                game.GetValue("path") as string ?? Path.GetDirectoryName(exe) ?? string.Empty,
                GameProcessName.Normalize(Path.GetFileName(exe))));
        }
        return games;
    }

    /// <summary>Steam manifests name no executable: the largest one that is not an installer or helper.</summary>
    private static string MainExecutable(string installPath)
    {
        if (!Directory.Exists(installPath)) return string.Empty;
        // The search goes three levels below the install folder, and unreadable folders are
        // skipped rather than throwing.
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
        // The largest file by size wins, so a 90 MB game.exe beats a 2 MB launcher.exe; with no
        // candidate left the result is an empty string.
        var main = new DirectoryInfo(installPath).EnumerateFiles("*.exe", options)
            .Where(file => !HelperExecutables.Any(word => file.Name.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .MaxBy(file => file.Length);
        return main is null ? string.Empty : GameProcessName.Normalize(main.Name);
    }

    /// <summary>
    /// Matches a quoted non-empty key, whitespace, then a quoted value that may be empty; a quote
    /// character always ends the string.
    /// </summary>
    [GeneratedRegex("\"([^\"]+)\"\\s+\"([^\"]*)\"")]
    private static partial Regex VdfPair();
}
