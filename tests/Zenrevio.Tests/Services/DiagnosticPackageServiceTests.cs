using System.IO.Compression;
using Zenrevio.Infrastructure.Windows.Diagnostics;

namespace Zenrevio.Tests.Services;

public sealed class DiagnosticPackageServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("zenrevio-diagnostics-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private DiagnosticPackageService Create() =>
        new(Path.Combine(root, "Logs"), new SensitiveDataSanitizer(@"C:\Users\alice"), "0.14.18");

    [Fact]
    public async Task PreviewNamesTheLogsOnlyWhenThereAreLogs()
    {
        // The Logs folder does not exist yet, and preview must still work.
        var before = await Create().PreviewAsync(CancellationToken.None);
        Directory.CreateDirectory(Path.Combine(root, "Logs"));
        await File.WriteAllTextAsync(Path.Combine(root, "Logs", "zenrevio.log"), "{}");
        var after = await Create().PreviewAsync(CancellationToken.None);

        Assert.DoesNotContain("DiagnosticIncludedLogs", before.IncludedItems);
        // The order is fixed: logs first, then the version.
        Assert.Equal(["DiagnosticIncludedLogs", "DiagnosticIncludedVersion"], after.IncludedItems);
        Assert.Contains("DiagnosticExcludedSecrets", after.ExcludedItems);
    }

    [Fact]
    public async Task PackageHoldsSanitisedLogsAndVersionFacts()
    {
        Directory.CreateDirectory(Path.Combine(root, "Logs"));
        await File.WriteAllTextAsync(Path.Combine(root, "Logs", "zenrevio.1.log"),
            "opened C:\\Users\\Alice\\Documents\\a.txt with password=hunter2");

        var archivePath = await Create().CreateAsync(Path.Combine(root, "out"), CancellationToken.None);

        using var archive = ZipFile.OpenRead(archivePath);
        // Only the sanitised log and version.txt go into the archive.
        Assert.Equal(["logs/zenrevio.1.log", "version.txt"], archive.Entries.Select(entry => entry.FullName).Order());
        var log = await new StreamReader(archive.GetEntry("logs/zenrevio.1.log")!.Open()).ReadToEndAsync();
        Assert.DoesNotContain("alice", log, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("hunter2", log);
        Assert.Contains("%USERPROFILE%", log);
        Assert.Contains("Zenrevio 0.14.18", await new StreamReader(archive.GetEntry("version.txt")!.Open()).ReadToEndAsync());
    }
}
