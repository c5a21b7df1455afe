/*
 * Drives the game session tracker through polls with a fake process list and clock. The tests
 * check session recording, the rule's power plan and memory relief, and restoring a plan left
 * behind by a tracker that never stopped. The auto-profile state file marks that the tracker
 * switched the plan.
 */
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;
using Zenrevio.Tests.Infrastructure;

namespace Zenrevio.Tests.Games;

public sealed class GameSessionTrackerTests
{
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 20, 0, 0, TimeSpan.Zero);
    private readonly Guid balanced = Guid.NewGuid();
    private readonly Guid performance = Guid.NewGuid();
    /// <summary>
    /// The lambda returns this same list, so tests can start and stop processes between polls.
    /// </summary>
    private readonly List<string> running = ["explorer"];
    private DateTimeOffset now = Start;

    private GameSessionTracker Create(TempFolder folder, FakePower power, FakeMemory memory, bool ruleEnabled = true)
        => new(
            new FakeLibrary(new GameInfo("steam:1", "The Game", "Steam", folder.Path, "Game.exe")),
            power,
            new GameSessionStore(folder.Combine("sessions.jsonl"), 100),
            folder.Combine("auto-profile-state.json"),
            new FakeSettings(new UserSettings
            {
                AutoProfiles = [new("game.exe", performance, Enabled: ruleEnabled), new("tool", performance)],
            }),
            memory,
            () => running,
            () => now);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SessionIsRecordedAndTheEnabledRulesPlanHoldsOnlyWhileTheGameRuns(bool ruleEnabled)
    {
        using var folder = new TempFolder();
        var power = new FakePower(balanced, performance);
        var memory = new FakeMemory();
        var tracker = Create(folder, power, memory, ruleEnabled);
        var ended = new List<(string, DateTimeOffset, DateTimeOffset)>();
        tracker.SessionEnded += (game, start, end) => ended.Add((game, start, end));

        // The first poll sees only explorer, so no session starts.
        await tracker.PollAsync(default);
        running.Add("Game");
        await tracker.PollAsync(default);
        // An enabled rule switches to the performance plan, writes the state file and asks for one
        // memory relief; a disabled rule does none of these.
        Assert.Equal(ruleEnabled ? performance : balanced, power.Active);
        Assert.Equal(ruleEnabled, File.Exists(folder.Combine("auto-profile-state.json")));
        Assert.Equal(ruleEnabled ? 1 : 0, memory.Reliefs.Count);

        now = Start.AddMinutes(30);
        running.Remove("Game");
        // After 30 minutes the game is gone: the plan returns to balanced, the state file is
        // removed, and the session is reported under the display name and stored under "game".
        await tracker.PollAsync(default);
        Assert.Equal(balanced, power.Active);
        Assert.False(File.Exists(folder.Combine("auto-profile-state.json")));
        Assert.Equal([("The Game", Start, now)], ended);
        Assert.Equal(new GameSession("game", Start, now),
            new GameSessionStore(folder.Combine("sessions.jsonl"), 100).Latest());
    }

    [Fact]
    public async Task RuleProcessOutsideTheLibraryIsWatchedAndAPlanLeftByACrashIsRestored()
    {
        using var folder = new TempFolder();
        var power = new FakePower(balanced, performance);
        running.Add("tool");
        // This tracker is dropped without ending the session, leaving the performance plan and the
        // state file behind, as a crash would.
        await Create(folder, power, new FakeMemory()).PollAsync(default);
        Assert.Equal(performance, power.Active);

        // A fresh tracker reads the state file, puts back the balanced plan and deletes the file.
        await Create(folder, power, new FakeMemory()).RestorePlanAsync(default);
        Assert.Equal(balanced, power.Active);
        Assert.False(File.Exists(folder.Combine("auto-profile-state.json")));
    }
}
