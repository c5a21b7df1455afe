/*
 * Polls running process names every ten seconds and keeps one open session per normalized name
 * that matches a game from the library scan or an enabled auto-profile rule. When a name
 * disappears, its session is appended to the store, SessionEnded is raised, and the power plan is
 * restored if that game's rule switched it. Start calls RestorePlanAsync once before the first
 * poll, so a plan left behind by an earlier run is undone. It then polls immediately and again on
 * each tick. The sessions map, the game table and profileGame are used without locking, so the
 * loop has to call these methods one at a time.
 */
using System.Diagnostics;
using System.Text.Json;
using Zenrevio.Application.Contracts;
using Zenrevio.Application.Profiles;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Watches for the processes of known games and of the user's auto-profile rules, records each
/// session and switches to the rule's power plan while the game runs. The replaced plan is kept
/// in the state file until it is restored, so a crash does not leave the game plan active.
/// </summary>
public sealed class GameSessionTracker
{
    /// <summary>
    /// Sessions start and end only on a poll, so recorded start and end times can be up to ten
    /// seconds late.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Rescanning the library is much slower than a poll. gamesScannedAt starting at MinValue makes
    /// the first poll scan.
    /// </summary>
    private static readonly TimeSpan LibraryRefreshInterval = TimeSpan.FromMinutes(30);
    private readonly IGameLibraryService library;
    private readonly IPowerManagementService power;
    private readonly GameSessionStore store;
    private readonly string statePath;
    private readonly ISettingsStore settings;
    private readonly IMemoryReliefService memory;
    private readonly Func<IEnumerable<string>> processNames;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Normalized process name mapped to the poll time at which its session started. A name is
    /// present only while its process was seen on the last poll.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> sessions = [];
    /// <summary>
    /// Normalized process name mapped to the game's display name. It is replaced on each library
    /// rescan.
    /// </summary>
    private Dictionary<string, string> games = [];
    private DateTimeOffset gamesScannedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Normalized name of the game whose rule was applied, or null. While it is set, no other rule
    /// is applied.
    /// </summary>
    private string? profileGame;

    public GameSessionTracker(
        IGameLibraryService library,
        IPowerManagementService power,
        GameSessionStore store,
        string autoProfileStatePath,
        ISettingsStore settings,
        IMemoryReliefService memory)
        : this(library, power, store, autoProfileStatePath, settings, memory, RunningProcessNames, () => DateTimeOffset.UtcNow)
    {
    }

    internal GameSessionTracker(
        IGameLibraryService library,
        IPowerManagementService power,
        GameSessionStore store,
        string autoProfileStatePath,
        ISettingsStore settings,
        IMemoryReliefService memory,
        Func<IEnumerable<string>> processNames,
        Func<DateTimeOffset> clock)
    {
        this.library = library;
        this.power = power;
        this.store = store;
        statePath = autoProfileStatePath;
        this.settings = settings;
        this.memory = memory;
        this.processNames = processNames;
        this.clock = clock;
    }

    /// <summary>Game name (or process name when unknown), session start and end.</summary>
    public event Action<string, DateTimeOffset, DateTimeOffset>? SessionEnded;

    /// <summary>
    /// The do-while polls once at once and then on each tick. Only the listed exception types are
    /// caught, so one failing poll does not end the loop.
    /// </summary>
    public void Start() => _ = Task.Run(async () =>
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // Runs before any poll, so a state file left by a crash restores the previous plan
            // before a new rule can overwrite it.
            await RestorePlanAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing or unreadable state leaves the current plan.
        }

        do
        {
            try
            {
                await PollAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidOperationException or JsonException)
            {
                // The next poll tries again.
            }
        }
        while (await timer.WaitForNextTickAsync().ConfigureAwait(false));
    });

    /// <summary>Starts and ends sessions from the processes running now.</summary>
    internal async Task PollAsync(CancellationToken cancellationToken)
    {
        var now = clock();
        if (now - gamesScannedAt >= LibraryRefreshInterval)
        {
            // DistinctBy keeps the first game for each normalized process name, so ToDictionary
            // does not throw when two games share an executable name.
            games = (await library.ScanAsync(cancellationToken).ConfigureAwait(false))
                .DistinctBy(game => GameProcessName.Normalize(game.ProcessName))
                .ToDictionary(game => GameProcessName.Normalize(game.ProcessName), game => game.Name);
            gamesScannedAt = now;
        }

        // Settings are reloaded on every poll, so rules enabled, disabled or edited take effect
        // within one interval.
        var rules = (await settings.LoadAsync(cancellationToken).ConfigureAwait(false)).AutoProfiles
            .Where(rule => rule.Enabled)
            .ToArray();
        // The HashSet collapses several instances of the same process into one session. Processes
        // that match neither a known game nor an enabled rule are ignored.
        var running = processNames()
            .Select(GameProcessName.Normalize)
            .Where(name => games.ContainsKey(name) || rules.Any(rule => GameProcessName.Normalize(rule.ProcessName) == name))
            .ToHashSet();

        foreach (var name in running.Where(name => !sessions.ContainsKey(name)))
        {
            sessions[name] = now;
            // The rule is looked up only when the session starts. A game whose session began while
            // another rule was active keeps running without its own plan.
            var rule = rules.FirstOrDefault(rule => GameProcessName.Normalize(rule.ProcessName) == name);
            if (rule is not null && profileGame is null)
            {
                await ApplyRuleAsync(name, rule, cancellationToken).ConfigureAwait(false);
            }
        }

        // ToArray copies the ended sessions first, so removing entries from sessions inside the
        // loop does not break the enumeration.
        foreach (var (name, start) in sessions.Where(session => !running.Contains(session.Key)).ToArray())
        {
            sessions.Remove(name);
            // The session is stored before the plan is restored, so a failing restore does not
            // lose the session record.
            store.Append(new GameSession(name, start, now));
            if (profileGame == name)
            {
                await RestorePlanAsync(cancellationToken).ConfigureAwait(false);
            }

            // Falls back to the process name when the game is not in the library, for example a
            // game known only from an auto-profile rule.
            SessionEnded?.Invoke(games.GetValueOrDefault(name, name), start, now);
        }
    }

    /// <summary>Switches back to the plan kept in the state file, if any, and forgets it.</summary>
    internal async Task RestorePlanAsync(CancellationToken cancellationToken)
    {
        // Cleared before the file is read, so a failure below still lets the next ruled game apply
        // its plan.
        profileGame = null;
        if (!File.Exists(statePath))
        {
            return;
        }

        // A file holding the JSON literal null deserializes to null; the plan is then left as it
        // is and the file is still deleted.
        var state = JsonSerializer.Deserialize<AutoProfileState>(await File.ReadAllTextAsync(statePath, cancellationToken).ConfigureAwait(false));
        if (state is not null)
        {
            await power.SetActivePlanAsync(state.PreviousPlanId, cancellationToken).ConfigureAwait(false);
        }

        // Deleted only after the plan switch succeeded; if SetActivePlanAsync throws, the file
        // remains and the next start tries again.
        File.Delete(statePath);
    }

    private async Task ApplyRuleAsync(string name, AutoProfileRule rule, CancellationToken cancellationToken)
    {
        // Set even when no switch happens below, so the end of this game still calls
        // RestorePlanAsync, which does nothing when no state file exists.
        profileGame = name;
        var previous = (await power.GetPlansAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(plan => plan.IsActive);
        // No state is written and no switch is made when no plan is active or the rule's plan is
        // already active. Ending the game then leaves the plan unchanged.
        if (previous is not null && previous.Id != rule.PowerPlanId)
        {
            // Kept before switching, so that a crash in between still restores it.
            Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
            await File.WriteAllTextAsync(statePath, JsonSerializer.Serialize(new AutoProfileState(previous.Id)), cancellationToken).ConfigureAwait(false);
            await power.SetActivePlanAsync(rule.PowerPlanId, cancellationToken).ConfigureAwait(false);
        }

        if (rule.RelieveMemory)
        {
            await memory.RelieveAsync(new MemoryReliefOptions(Automatic: true), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// ToArray reads every name before the finally block disposes the Process objects; a lazy
    /// Select would read disposed processes.
    /// </summary>
    private static IEnumerable<string> RunningProcessNames()
    {
        var processes = Process.GetProcesses();
        try
        {
            return processes.Select(process => process.ProcessName).ToArray();
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Serialized to the state file as a single PreviousPlanId property.
    /// </summary>
    private sealed record AutoProfileState(Guid PreviousPlanId);
}
