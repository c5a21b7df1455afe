/*
 * Tests session totals over a time window and the latest session in the session store, and tests
 * the averages and peaks that the session summary computes from health samples.
 */
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;
using Zenrevio.Tests.Infrastructure;

namespace Zenrevio.Tests.Games;

public sealed class GameSessionStoreTests
{
    private static readonly DateTimeOffset Since = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void TotalsSinceJoinsSpellingsClipsToTheWindowAndSortsLongestFirst()
    {
        using var folder = new TempFolder();
        var store = new GameSessionStore(folder.Combine("sessions.jsonl"), maxEntries: 100);
        // Totals: "game" 60 plus "Game.exe" 30 gives 90, "other" from -60 to 40 is clipped to 40,
        // and "old" ends before the window and is left out.
        store.Append(new GameSession("game", Since.AddMinutes(0), Since.AddMinutes(60)));
        store.Append(new GameSession("Game.exe", Since.AddMinutes(120), Since.AddMinutes(150)));
        store.Append(new GameSession("other", Since.AddMinutes(-60), Since.AddMinutes(40)));
        store.Append(new GameSession("old", Since.AddMinutes(-120), Since.AddMinutes(-60)));

        Assert.Equal(
            [("game", TimeSpan.FromMinutes(90)), ("other", TimeSpan.FromMinutes(40))],
            store.TotalsSince(Since));
        // Latest means the session that ends last, here at minute 150.
        Assert.Equal(Since.AddMinutes(150), store.Latest()!.End);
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
