using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Persistence;

namespace Zenrevio.Tests.Services;

public sealed class JsonStoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("zenrevio-store-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task SavedSettingsLoadAgainFromSettingsJson()
    {
        var saved = UserSettings.Default with { Theme = AppTheme.DarkOcean, RunAtStartup = false, TaskbarSensorIds = ["gpu.0.temp"] };
        await new JsonSettingsStore(root).SaveAsync(saved, CancellationToken.None);
        // The second save replaces the first.
        await new JsonSettingsStore(root).SaveAsync(saved with { Language = "tr-TR" }, CancellationToken.None);

        var loaded = await new JsonSettingsStore(root).LoadAsync(CancellationToken.None);

        Assert.Equal(AppTheme.DarkOcean, loaded.Theme);
        Assert.False(loaded.RunAtStartup);
        Assert.Equal("tr-TR", loaded.Language);
        Assert.Equal(["gpu.0.temp"], loaded.TaskbarSensorIds);
        // Saving leaves no temporary or backup file beside settings.json.
        Assert.Equal(["settings.json"], Directory.GetFiles(root).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"Theme\": ")]
    [InlineData("null")]
    public async Task MissingOrBrokenSettingsLoadTheDefaults(string? content)
    {
        if (content is not null)
        {
            await File.WriteAllTextAsync(Path.Combine(root, "settings.json"), content);
        }

        // The shared default instance itself comes back for a missing file, truncated JSON and a
        // literal null.
        Assert.Same(UserSettings.Default, await new JsonSettingsStore(root).LoadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ExportedProfileImportsAgain()
    {
        var path = Path.Combine(root, "export", "profile.json");
        var profile = new ProfileDocument(1, "0.14.18", DateTimeOffset.Parse("2025-01-02T03:04:05Z"), ["gaming"],
            new Dictionary<string, IReadOnlyDictionary<string, string>> { ["startup"] = new Dictionary<string, string> { ["OneDrive"] = "off" } });
        var service = new JsonProfileTransferService();

        await service.ExportAsync(profile, path, CancellationToken.None);
        var imported = await service.ImportAsync(path, CancellationToken.None);

        // The time and its offset must round-trip exactly.
        Assert.Equal(profile.CreatedAt, imported.CreatedAt);
        Assert.Equal(["gaming"], imported.SelectedProfiles);
        Assert.Equal("off", imported.Modules["startup"]["OneDrive"]);
    }

    [Fact]
    public async Task ImportOfAnEmptyDocumentFails()
    {
        var path = Path.Combine(root, "profile.json");
        // A literal null is refused here, unlike the settings store, which falls back to defaults.
        await File.WriteAllTextAsync(path, "null");

        await Assert.ThrowsAsync<InvalidDataException>(() => new JsonProfileTransferService().ImportAsync(path, CancellationToken.None));
    }
}
