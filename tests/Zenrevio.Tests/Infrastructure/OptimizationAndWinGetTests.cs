/*
 * Tests reversible optimizations on an in-memory DWORD store and the parsing of winget's text
 * tables. Optimizations are offered by Windows build and by whether machine-wide changes are
 * allowed. Applying one records a backup, and undo restores the original value or deletes a value
 * that did not exist. The winget tests build fixed-width tables with terminal noise and check
 * which packages survive id and source filtering.
 */
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.Infrastructure;

public sealed class OptimizationAndWinGetTests
{
    /// <summary>
    /// Keyed by key and value name; a missing entry reads as null, which is how "did not exist
    /// before" is represented.
    /// </summary>
    private sealed class MemoryDwordStore : IUserDwordStore
    {
        public Dictionary<(string Key, string Name), int> Values { get; } = [];

        public int? Read(string key, string name) => Values.TryGetValue((key, name), out var value) ? value : null;

        public void Write(string key, string name, int value) => Values[(key, name)] = value;

        public void Delete(string key, string name) => Values.Remove((key, name));
    }

    [Fact]
    public async Task AnOptimizationIsDetectedAppliedWithABackupAndUndoneToTheOriginalValues()
    {
        var store = new MemoryDwordStore();
        // A preset value of 1 gives the undo an original value to restore.
        store.Write("explorer", "HideFileExt", 1);
        // Windows 10 and no administrator: Windows 11 and machine-wide items are not offered.
        var service = new WindowsOptimizationService(store, 19045, canChangeMachine: false);
        var progress = new Progress<OperationProgress>();

        var offered = (await service.DetectAsync(CancellationToken.None)).Select(item => item.Id).ToArray();
        Assert.Contains("show-file-extensions", offered);
        Assert.DoesNotContain("left-align-taskbar", offered);
        Assert.DoesNotContain("disable-telemetry-tasks", offered);

        // Two ids give a count of 3, matching the three values set to 0 checked below.
        var applied = await service.ApplyAsync(["show-file-extensions", "disable-game-captures"], progress, CancellationToken.None);
        // Applying again leaves the first backup in place, since the undo below still restores the
        // original 1.
        await service.ApplyAsync(["show-file-extensions"], progress, CancellationToken.None);
        Assert.Equal((true, 3), (applied.Accepted, applied.SucceededCount));
        Assert.Equal((0, 0, 0), (store.Read("explorer", "HideFileExt"), store.Read("game-dvr", "AppCaptureEnabled"), store.Read("game-config", "GameDVR_Enabled")));
        var detected = (await service.DetectAsync(CancellationToken.None)).Single(item => item.Id == "show-file-extensions");
        Assert.True(detected.IsApplied && detected.HasBackup);

        var undone = await service.UndoAsync(["show-file-extensions"], progress, CancellationToken.None);
        var undoneAll = await service.UndoAllBackedUpAsync(progress, CancellationToken.None);

        Assert.Equal((true, "optimization-restored"), (undone.Accepted, undone.StatusCode));
        // Only the optimization still backed up is restored again and counted.
        Assert.Equal((true, 1, 0), (undoneAll.Accepted, undoneAll.SucceededCount, undoneAll.FailedCount));
        // The original value comes back; a value that did not exist before is removed again.
        Assert.Equal(1, store.Read("explorer", "HideFileExt"));
        Assert.Null(store.Read("game-dvr", "AppCaptureEnabled"));
        Assert.DoesNotContain(await service.DetectAsync(CancellationToken.None), item => item.IsApplied || item.HasBackup);
    }

    [Fact]
    public async Task AnUnofferedOptimizationIsRefusedAndUndoNeedsABackup()
    {
        // Build 19045 without machine-wide rights: a Windows 11 item is refused with the same code
        // as an unknown id.
        var service = new WindowsOptimizationService(new MemoryDwordStore(), 19045, canChangeMachine: false);

        var windows11Only = await service.ApplyAsync(["left-align-taskbar"], new Progress<OperationProgress>(), CancellationToken.None);
        var unknown = await service.ApplyAsync(["no-such-optimization"], new Progress<OperationProgress>(), CancellationToken.None);
        // Nothing was applied, so there is no backup and undo is refused.
        var notApplied = await service.UndoAsync(["show-hidden-files"], new Progress<OperationProgress>(), CancellationToken.None);

        Assert.Equal("invalid-optimization", windows11Only.StatusCode);
        Assert.Equal("invalid-optimization", unknown.StatusCode);
        Assert.Equal((false, "no-backup"), (notApplied.Accepted, notApplied.StatusCode));
    }

    [Fact]
    public async Task UndoingAllAsksForARestartWhenARestoredOptimizationNeedsOne()
    {
        // Build 22631 with the default machine-wide setting lets the GPU scheduling item apply;
        // undoing it must ask for a restart.
        var service = new WindowsOptimizationService(new MemoryDwordStore(), 22631);
        await service.ApplyAsync(["enable-gpu-scheduling"], new Progress<OperationProgress>(), CancellationToken.None);

        var undone = await service.UndoAllBackedUpAsync(new Progress<OperationProgress>(), CancellationToken.None);

        Assert.True(undone.RequiresRestart);
    }

    /// <summary>
    /// Pads each cell to its column width, adds a dash rule as wide as all columns, and joins lines
    /// with CRLF. An erase-line sequence and spinner text come before the header, so the parser has
    /// to skip them.
    /// </summary>
    private static string Table(string[] header, int[] widths, params string[][] rows)
    {
        static string Row(string[] cells, int[] widths) => string.Concat(cells.Select((cell, index) => cell.PadRight(widths[index])));
        return "\u001b[2K\r   - \r" + Row(header, widths) + "\r\n" + new string('-', widths.Sum()) + "\r\n"
            + string.Join("\r\n", rows.Select(row => Row(row, widths)));
    }

    [Fact]
    public void TheUpgradeTableYieldsOnlyWinGetPackagesWithValidIds()
    {
        // The msstore row and the row whose id contains a space are dropped, and the footer line
        // is not read as a package; Version is the installed version.
        var output = Table(["Name", "Id", "Version", "Available", "Source"], [30, 26, 14, 14, 8],
            ["Mozilla Firefox (x64 en-US)", "Mozilla.Firefox", "127.0", "128.0.3", "winget"],
            ["Spotify", "9NCBCSZSJRSB", "1.2.3", "1.2.4", "msstore"],
            ["Broken", "bad id", "1.0", "2.0", "winget"],
            ["Notepad++", "Notepad++.Notepad++", "8.6", "8.6.9", "winget"]) + "\r\n3 upgrades available.";

        var packages = WindowsWinGetService.ParseUpgradeTable(output);

        Assert.Equal([("Mozilla.Firefox", "Mozilla Firefox (x64 en-US)", "127.0"), ("Notepad++.Notepad++", "Notepad++", "8.6")],
            packages.Select(package => (package.Id, package.Name, package.Version)));
        // Output without a table gives no packages.
        Assert.Empty(WindowsWinGetService.ParseUpgradeTable("No installed package found matching input criteria."));
    }

    [Fact]
    public void TheSearchTableIsParsedAndFilteredByTheQuery()
    {
        // An empty version cell becomes null, and the truncation row with no id is not a package.
        var output = Table(["Name", "Id", "Version", "Source"], [22, 30, 10, 8],
            ["Visual Studio Code", "Microsoft.VisualStudioCode", "1.90.0", "winget"],
            ["VLC media player", "VideoLAN.VLC", "", "winget"],
            ["<additional entries truncated>", "", "", ""]);

        var all = WindowsWinGetService.ParseSearchTable(output);
        var code = WindowsWinGetService.ParseSearchTable(output, "studio-code");

        Assert.Equal([("Microsoft.VisualStudioCode", "1.90.0"), ("VideoLAN.VLC", null)], all.Select(package => (package.Id, package.Version)));
        Assert.Equal("Microsoft.VisualStudioCode", Assert.Single(code).Id);
        // A query of only dashes matches nothing.
        Assert.Empty(WindowsWinGetService.ParseSearchTable(output, "--"));
    }

    [Fact]
    public void EveryCuratedPackageCanBeInstalledAndNoOtherIdIsCurated()
    {
        // Every curated entry must be a WinGet package and pass the curated check; an unlisted id
        // fails it.
        Assert.All(CuratedApplicationCatalogService.Catalog, package =>
        {
            Assert.True(WindowsWinGetService.IsCuratedPackageId(package.Id), package.Id);
            Assert.Equal(ApplicationPackageKind.WinGet, package.Kind);
        });
        Assert.False(WindowsWinGetService.IsCuratedPackageId("Example.Unlisted"));
        // Ids with consecutive dots or a leading dash are not valid.
        Assert.False(WindowsWinGetService.IsValidPackageId("Mozilla..Firefox"));
        Assert.False(WindowsWinGetService.IsValidPackageId("--id"));
    }
}
