using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.Games;

public sealed class GameSessionStoreTests
{
    private static readonly DateTimeOffset Since = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void TotalsSinceJoinsSpellingsClipsToTheWindowAndSortsLongestFirst()
    {
        using var folder = new TempFolder();
        var store = new GameSessionStore(folder.File("sessions.jsonl"), maxEntries: 100);
        store.Append(new GameSession("game", Since.AddMinutes(0), Since.AddMinutes(60)));
        store.Append(new GameSession("Game.exe", Since.AddMinutes(120), Since.AddMinutes(150)));
        store.Append(new GameSession("other", Since.AddMinutes(-60), Since.AddMinutes(40)));
        store.Append(new GameSession("old", Since.AddMinutes(-120), Since.AddMinutes(-60)));

        Assert.Equal(
            [("game", TimeSpan.FromMinutes(90)), ("other", TimeSpan.FromMinutes(40))],
            store.TotalsSince(Since));
        Assert.Equal(Since.AddMinutes(150), store.Latest()!.End);
    }

    [Fact]
    public void AppendKeepsOnlyTheNewestEntries()
    {
        using var folder = new TempFolder();
        var path = folder.File("sessions.jsonl");
        var store = new GameSessionStore(path, maxEntries: 20);
        for (var i = 0; i < 25; i++)
        {
            store.Append(new GameSession("game", Since.AddHours(i), Since.AddHours(i).AddMinutes(1)));
        }

        Assert.Equal(20, File.ReadAllLines(path).Length);
        Assert.Equal(TimeSpan.FromMinutes(20), store.TotalsSince(DateTimeOffset.MinValue).Single().Total);
        Assert.Equal(Since.AddHours(24), store.Latest()!.Start);
    }

    [Fact]
    public void SummaryAveragesAndPeaksTheSamplesAndIsNullWithoutThem()
    {
        Assert.Null(GameSessionSummary.Create([]));
        Assert.Equal(
            new GameSessionSummary(40, 60, 50),
            GameSessionSummary.Create([new HealthSample(Since, 20, 40, 0), new HealthSample(Since, 60, 60, 0)]));
    }
}
