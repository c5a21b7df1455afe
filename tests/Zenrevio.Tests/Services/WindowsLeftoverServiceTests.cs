using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.Services;

public sealed class WindowsLeftoverServiceTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("zenrevio-leftover-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private string Folder(params string[] parts)
    {
        var path = Path.Combine([root, .. parts]);
        Directory.CreateDirectory(path);
        return path;
    }

    private WindowsLeftoverService Create() =>
        new([Folder("ProgramFiles"), Folder("ProgramData")], [Folder("AppData")], isAdministrator: false);

    [Fact]
    public async Task FindsTheFoldersNamedAfterTheProgramAndItsInstallLocation()
    {
        var install = Folder("ProgramFiles", "Acme", "Foo");
        File.WriteAllBytes(Path.Combine(install, "data.bin"), new byte[10]);
        var programData = Folder("ProgramData", "Foo-Bar");
        var appData = Folder("AppData", "foo bar");
        Folder("AppData", "Foo Bar Pro");
        var shared = Folder("AppData", "Foo_Bar");
        Folder("ProgramFiles", "Acme", "Other");

        var candidates = await Create().FindAsync("Foo Bar 2.1 (x64)", install, [Folder("AppData", "Foo_Bar", "Plugins")], CancellationToken.None);

        Assert.Equal(
            new[] { (install, 10L, true), (programData, 0L, true), (appData, 0L, false) }.OrderBy(item => item.Item1),
            candidates.Select(item => (item.Path, item.Bytes, item.NeedsAdministrator)).OrderBy(item => item.Item1));
        Assert.DoesNotContain(candidates, item => item.Path == shared);
    }

    [Fact]
    public async Task InstallLocationOutsideTheRootsOrAtARootIsNotOffered()
    {
        var candidates = await Create().FindAsync("Tool", Folder("Elsewhere", "Tool"), [], CancellationToken.None);
        var atRoot = await Create().FindAsync("Tool", Folder("AppData"), [], CancellationToken.None);

        Assert.Empty(candidates);
        Assert.Empty(atRoot);
    }

    [Fact]
    public async Task RemoveSkipsFoldersOutsideTheRootsAndThoseNeedingAnAdministrator()
    {
        var outside = Folder("Elsewhere", "Tool");
        var machine = Folder("ProgramData", "Tool");

        var result = await Create().RemoveAsync([outside, machine, Path.Combine(root, "AppData", "Missing")], CancellationToken.None);

        Assert.Equal((0, 3), (result.Removed, result.Skipped));
        Assert.True(Directory.Exists(outside) && Directory.Exists(machine));
    }
}
