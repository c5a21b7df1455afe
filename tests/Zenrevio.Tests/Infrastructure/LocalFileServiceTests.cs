/*
 * Tests the local file services: temp-file cleanup with an injected clock, disk-usage analysis,
 * the sanitizing JSON log with rotation, and the bounded health history store. Each test works
 * inside its own TempFolder, so the services only see files the test wrote.
 */
using System.Text.Json;
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Diagnostics;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.Infrastructure;

public sealed class LocalFileServiceTests
{
    [Fact]
    public async Task CleanupAnalysesThenDeletesOnlyStaleFilesOfTheChosenCategory()
    {
        using var folder = new TempFolder();
        // 100 and 50 bytes give the 150 bytes and two items expected below, the second file two
        // folders deep.
        folder.WriteFile("setup.tmp", 100);
        folder.WriteFile(Path.Combine("nested", "deeper", "cache.bin"), 50);
        // A clock two days ahead makes every file just written older than the 24-hour limit.
        var service = new WindowsCleanupService([folder.Path], () => DateTimeOffset.UtcNow.AddDays(2));
        // A real-time clock sees both files as new and finds nothing to clean.
        var fresh = new WindowsCleanupService([folder.Path], () => DateTimeOffset.UtcNow);

        var analysis = await service.AnalyzeAsync(CancellationToken.None);
        var category = Assert.Single(await service.AnalyzeCategoriesAsync(CancellationToken.None));
        Assert.Equal(0, (await fresh.AnalyzeAsync(CancellationToken.None)).ItemCount);
        Assert.Equal(new CleanupResult(150, 2, false), analysis);
        Assert.Equal(new CleanupCategoryResult("user-temp", 150, 2), category);

        // An unknown category is refused. The real one deletes both files, and a second pass finds
        // nothing to clean. The root folder stays but is emptied, nested folders included.
        var refused = await service.ApplyAsync(["browser-cache"], new Progress<OperationProgress>(), CancellationToken.None);
        var applied = await service.ApplyAsync(["user-temp"], new Progress<OperationProgress>(), CancellationToken.None);
        var again = await service.ApplyAsync(["user-temp"], new Progress<OperationProgress>(), CancellationToken.None);

        Assert.Equal((false, "invalid-category"), (refused.Accepted, refused.StatusCode));
        Assert.Equal((true, "cleanup-completed", 2), (applied.Accepted, applied.StatusCode, applied.SucceededCount));
        Assert.Equal("nothing-to-clean", again.StatusCode);
        Assert.True(Directory.Exists(folder.Path));
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder.Path));
    }

    [Fact]
    public async Task CleanupRemovesAStaleTreeOfEmptyFoldersBottomUp()
    {
        using var folder = new TempFolder();
        var deeper = Directory.CreateDirectory(folder.Combine("old", "deeper")).FullName;
        // Both folders are backdated three days; with the clock one day ahead they are four days
        // old.
        Directory.SetLastWriteTimeUtc(deeper, DateTime.UtcNow.AddDays(-3));
        Directory.SetLastWriteTimeUtc(folder.Combine("old"), DateTime.UtcNow.AddDays(-3));
        // The folders are just older than the limit; removing "deeper" then gives "old" a fresh write time.
        var now = DateTimeOffset.UtcNow.AddDays(1);
        Thread.Sleep(50);

        await new WindowsCleanupService([folder.Path], () => now).ApplyAsync(["user-temp"], new Progress<OperationProgress>(), CancellationToken.None);

        Assert.Empty(Directory.EnumerateFileSystemEntries(folder.Path));
    }

    [Fact]
    public async Task DiskAnalysisSumsEachChildFolderAndRanksTheLargestFiles()
    {
        // Sizes 10, 100 and 1000 bytes give a total of 1110. The "games" child counts its nested
        // file: 1100 bytes, 2 files. Children are ordered by size, with the empty folder last.
        // Largest files are ranked across all depths.
        using var folder = new TempFolder();
        folder.WriteFile("top.bin", 10);
        folder.WriteFile(Path.Combine("games", "a.bin"), 100);
        folder.WriteFile(Path.Combine("games", "saves", "b.bin"), 1000);
        Directory.CreateDirectory(folder.Combine("empty"));

        var result = await new DiskAnalyzerService().AnalyzeAsync(folder.Path, CancellationToken.None);

        Assert.Equal(1110, result.TotalBytes);
        Assert.Equal([("games", 1100L, 2L), ("top.bin", 10L, 1L), ("empty", 0L, 0L)],
            result.Children.Select(entry => (entry.Name, entry.Bytes, entry.FileCount)));
        Assert.Equal(["b.bin", "a.bin", "top.bin"], result.LargestFiles.Select(entry => entry.Name));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => new DiskAnalyzerService().AnalyzeAsync(folder.Combine("missing"), CancellationToken.None));
    }

    [Fact]
    public async Task TheLocalLogKeepsNoUserPathSecretOrAddressAndRotatesAFullFile()
    {
        using var folder = new TempFolder();
        var log = new LocalJsonLogService(folder.Path, new SensitiveDataSanitizer(@"C:\Users\alice"));
        // An existing 2 MiB log counts as full: it is moved unchanged to zenrevio.1.log and the
        // new entry starts a fresh zenrevio.log.
        File.WriteAllBytes(folder.Combine("zenrevio.log"), new byte[2 * 1024 * 1024]);

        await log.WriteAsync("Error", @"Opening C:\Users\alice\save.dat failed: token=abc123 from 192.168.1.20 after 2048 ms", new Dictionary<string, string>
        {
            ["password"] = "hunter2",
            ["header"] = "Authorization: Bearer eyJhbGciOi",
            ["folder"] = @"c:\users\ALICE\Documents",
            ["peer"] = "Connected to 10.0.0.7:443 and 10.0.0.8."
        }, CancellationToken.None);

        Assert.Equal(2 * 1024 * 1024, new FileInfo(folder.Combine("zenrevio.1.log")).Length);
        using var entry = JsonDocument.Parse(File.ReadAllText(folder.Combine("zenrevio.log")));
        var text = entry.RootElement.ToString();
        foreach (var secret in new[] { "alice", "ALICE", "abc123", "192.168.1.20", "hunter2", "eyJhbGciOi" })
        {
            Assert.DoesNotContain(secret, text);
        }

        // The token value and the address are replaced, while the plain number "2048 ms" is kept.
        Assert.Equal(@"Opening %USERPROFILE%\save.dat failed: token=[REDACTED] from [REDACTED-IP] after 2048 ms",
            entry.RootElement.GetProperty("Event").GetString());
        Assert.Equal(@"%USERPROFILE%\Documents", entry.RootElement.GetProperty("Properties").GetProperty("folder").GetString());
        // An address with a port is replaced as a whole, so ":443" is gone too.
        Assert.Equal("Connected to [REDACTED-IP] and [REDACTED-IP].", entry.RootElement.GetProperty("Properties").GetProperty("peer").GetString());
    }

    [Fact]
    public void HealthHistoryKeepsTheNewestSamplesUpToItsBoundAndSkipsABrokenLine()
    {
        using var folder = new TempFolder();
        var path = folder.Combine("history", "health-history.jsonl");
        // With room for 20, one sample, a broken line and 30 more samples for minutes 0 to 29
        // leave minutes 10 to 29. The broken line is skipped instead of ending the read.
        var store = new HealthHistoryStore(path, maxEntries: 20);
        var start = new DateTimeOffset(2025, 5, 1, 12, 0, 0, TimeSpan.Zero);

        store.Append(new HealthSample(start.AddMinutes(-1), 1, 1, 1));
        File.AppendAllText(path, "{not json" + Environment.NewLine);
        for (var minute = 0; minute < 30; minute++)
        {
            store.Append(new HealthSample(start.AddMinutes(minute), minute, 50, 70));
        }

        var all = store.ReadSince(DateTimeOffset.MinValue);
        Assert.Equal(20, all.Count);
        Assert.Equal(Enumerable.Range(10, 20).Select(minute => (double)minute), all.Select(sample => sample.Cpu));
        // Reading since minute 25 returns minutes 25 to 29, so the start is inclusive.
        Assert.Equal(5, store.ReadSince(start.AddMinutes(25)).Count);
    }
}
