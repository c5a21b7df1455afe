/*
 * Tests three parts of first-run setup: building a plan from a selection, executing it, and saving
 * the wizard's choices. They also test merging the built-in profiles. Fakes record what the
 * executor asks to apply or install, and they can fail or cancel on demand. A synchronous progress
 * sink keeps every snapshot in order.
 */
using Zenrevio.Application.Contracts;
using Zenrevio.Application.Profiles;
using Zenrevio.Domain.Models;

namespace Zenrevio.Tests.Core;

public sealed class SetupTests
{
    /// <summary>
    /// Two catalog entries with different metadata; the first ends up with documented evidence and
    /// rollback, the second with unknown evidence.
    /// </summary>
    private static readonly OptimizationDefinition[] Optimizations =
    [
        new("disable-game-captures", "OptDisableCaptures", "desc", RiskLevel.Low, true, "gaming"),
        new("show-extensions", "OptShowExtensions", "desc", RiskLevel.Low, false, "explorer")
    ];

    /// <summary>
    /// The catalog id uses different casing from the selection, which checks that lookups ignore
    /// case.
    /// </summary>
    private static readonly ApplicationPackage[] Applications =
    [
        new("Mozilla.Firefox", "Firefox", "1", new Uri("https://www.mozilla.org/"))
    ];

    [Fact]
    public void BuildCreatesOneStepPerSelectedItemWithItsMetadata()
    {
        var plan = SetupPlanBuilder.Build(
            new SetupSelection(["disable-game-captures", "show-extensions"], ["mozilla.firefox"], "balanced"),
            Optimizations,
            Applications);

        // Optimization steps come in selection order, followed by applications; application ids
        // are lowercased in the step id.
        Assert.Equal(["optimization.disable-game-captures", "optimization.show-extensions", "application.mozilla.firefox"],
            plan.Steps.Select(step => step.Id));
        var gaming = plan.Steps[0];
        Assert.Equal(SetupEvidenceTier.Documented, gaming.Evidence);
        Assert.True(gaming.CanRollback);
        Assert.Equal(SetupEvidenceTier.Unknown, plan.Steps[1].Evidence);
        Assert.Equal(SetupStepKind.Application, plan.Steps[2].Kind);
        // The target keeps the catalog's casing even though the selection was lowercase.
        Assert.Equal("Mozilla.Firefox", plan.Steps[2].TargetId);
        Assert.True(plan.Steps[2].Weight > plan.Steps[0].Weight);
    }

    /// <summary>
    /// Each row makes exactly one input unknown: the preset, the optimization, the application, or
    /// a blank id.
    /// </summary>
    [Theory]
    [InlineData("turbo", "show-extensions", "Mozilla.Firefox")]
    [InlineData("balanced", "unknown-tweak", "Mozilla.Firefox")]
    [InlineData("balanced", "show-extensions", "Unknown.App")]
    [InlineData("balanced", " ", "Mozilla.Firefox")]
    public void BuildRefusesAnUnknownPresetOrItem(string preset, string optimizationId, string applicationId)
    {
        Assert.Throws<ArgumentException>(() => SetupPlanBuilder.Build(
            new SetupSelection([optimizationId], [applicationId], preset), Optimizations, Applications));
    }

    [Fact]
    public async Task ExecutorRunsRuntimeDependenciesBeforeApplicationsAndReportsWeightedProgress()
    {
        var optimizations = new FakeOptimizations();
        var applications = new FakeApplications { FailingId = "App.Two" };
        // The plan lists the application first, yet the runtime must be installed before it; the
        // weights total 5.
        var plan = SetupPlan.Create(1,
        [
            Step("application.app-two", SetupStepKind.Application, "App.Two", 3),
            Step("runtime.vcredist", SetupStepKind.RuntimeDependency, "Runtime.One", 1),
            Step("optimization.tweak", SetupStepKind.Optimization, "tweak", 1)
        ]);
        var reported = new List<SetupProgressSnapshot>();

        var result = await new FirstRunSetupExecutor(optimizations, applications)
            .ExecuteAsync(plan, new SyncProgress<SetupProgressSnapshot>(reported.Add), CancellationToken.None);

        Assert.Equal(["tweak"], optimizations.Applied);
        // The runtime is installed ahead of the application even though the plan lists it second.
        Assert.Equal(["Runtime.One", "App.Two"], applications.Installed);
        // A failed step does not stop the run, which still finishes at 100 percent.
        Assert.True(result.IsFinished);
        Assert.Equal(100, result.Percentage);
        Assert.Equal(SetupStepState.Failed, result.Steps.Single(step => step.StepId == "application.app-two").State);
        Assert.Equal("install-failed", result.Steps.Single(step => step.StepId == "application.app-two").StatusCode);
        Assert.Equal(2, result.Steps.Count(step => step.State == SetupStepState.Completed));
        var afterRuntime = reported.First(snapshot =>
            snapshot.Steps.Single(step => step.StepId == "runtime.vcredist").State == SetupStepState.Completed);
        // 40 is weight 2 of the total 5, which the runtime step's weight 1 reaches together with
        // the optimization step's weight 1.
        Assert.Equal(40, afterRuntime.Percentage, 3);
        // Reported progress never goes backwards.
        Assert.True(reported.Zip(reported.Skip(1)).All(pair => pair.Second.Percentage >= pair.First.Percentage));
    }

    [Fact]
    public async Task ExecutorCancelsTheRunningStepAndEveryStepAfterIt()
    {
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled during the first install, and the fake then throws as a real
        // install would.
        var applications = new FakeApplications { OnInstall = cancellation.Cancel, ThrowWhenCancelled = true };
        var plan = SetupPlan.Create(1,
        [
            Step("application.a", SetupStepKind.Application, "A", 1),
            Step("application.b", SetupStepKind.Application, "B", 1)
        ]);

        var result = await new FirstRunSetupExecutor(new FakeOptimizations(), applications)
            .ExecuteAsync(plan, new SyncProgress<SetupProgressSnapshot>(_ => { }), cancellation.Token);

        // Both the interrupted step and the one after it are marked cancelled, and B is never
        // installed.
        Assert.All(result.Steps, step => Assert.Equal(SetupStepState.Cancelled, step.State));
        Assert.Equal(["A"], applications.Installed);
        Assert.True(result.IsFinished);
    }

    [Fact]
    public async Task OnboardingSavesTheWizardChoicesAndCompletesTheFirstRun()
    {
        var store = new MemorySettingsStore();
        var service = new OnboardingService(store);
        // The same optimization appears twice in different casing and must be stored once, with
        // its first spelling.
        var selection = new SetupSelection(["show-extensions", "SHOW-EXTENSIONS"], ["Mozilla.Firefox"], "competitive");

        var draft = await service.SaveDraftAsync(UserSettings.Default, selection, true, CancellationToken.None);
        Assert.False(draft.FirstRunCompleted);
        Assert.Same(draft, store.Saved);

        // A negative revision is stored as 0.
        var completed = await service.CompleteSetupAsync(draft, selection, true, CancellationToken.None, cloudProfileRevision: -3);

        Assert.Same(completed, store.Saved);
        Assert.True(completed.FirstRunCompleted);
        Assert.Equal(["show-extensions"], completed.SetupOptimizationIds);
        Assert.Equal(["Mozilla.Firefox"], completed.SetupApplicationIds);
        Assert.Equal("competitive", completed.GamingPreset);
        Assert.True(completed.CloudProfileSyncEnabled);
        Assert.Equal(0, completed.CloudProfileRevision);
    }

    [Fact]
    public void MergeKeepsAgreedPreferencesAndReportsConflicts()
    {
        // Merging all built-in profiles gives exactly one conflicting key, power.mode, and three
        // agreed preferences.
        var result = new ProfileMergeService().Merge(BuiltInProfiles.All);

        var conflict = Assert.Single(result.Conflicts);
        Assert.Equal("power.mode", conflict.Key);
        Assert.Equal(["balanced", "performance"], conflict.Options.Select(option => option.Value).Order());
        Assert.Equal(["apps.browser", "apps.launcher", "apps.tooling"], result.Preferences.Select(item => item.Key).Order());
    }

    /// <summary>
    /// Only id, kind, target and weight vary between steps; the other metadata is fixed.
    /// </summary>
    private static SetupPlanStep Step(string id, SetupStepKind kind, string target, double weight) =>
        SetupPlanStep.Create(id, kind, target, "Title", RiskLevel.Safe, SetupEvidenceTier.Documented, weight, false, false, false, false);

    /// <summary>
    /// Reports on the calling thread, unlike Progress&lt;T&gt;, which posts to a captured context;
    /// all snapshots are therefore in the list when ExecuteAsync returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Records the applied ids and always succeeds; the other members throw, so any unexpected call
    /// fails the test.
    /// </summary>
    private sealed class FakeOptimizations : IOptimizationService
    {
        public List<string> Applied { get; } = [];

        public Task<ServiceActionResult> ApplyAsync(IReadOnlyList<string> optimizationIds, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
        {
            Applied.AddRange(optimizationIds);
            return Task.FromResult(new ServiceActionResult(true, "applied", false));
        }

        public Task<ServiceActionResult> UndoAllBackedUpAsync(IProgress<OperationProgress>? progress, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<IReadOnlyList<OptimizationDefinition>> DetectAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ServiceActionResult> UndoAsync(IReadOnlyList<string> optimizationIds, IProgress<OperationProgress>? progress, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    private sealed class FakeApplications : IWinGetService
    {
        public List<string> Installed { get; } = [];
        public string? FailingId { get; init; }
        public Action? OnInstall { get; init; }
        public bool ThrowWhenCancelled { get; init; }

        public Task<ServiceActionResult> InstallAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
        {
            // The ids are recorded before any cancellation, so a cancelled install still appears
            // in Installed.
            Installed.AddRange(packageIds);
            progress.Report(new OperationProgress(50, "installing"));
            // Hook that lets a test cancel in the middle of an install.
            OnInstall?.Invoke();
            if (ThrowWhenCancelled)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // When FailingId is unset, no id matches and every install succeeds.
            var failed = packageIds.Contains(FailingId);
            return Task.FromResult(new ServiceActionResult(!failed, failed ? "install-failed" : "installed", false));
        }

        public Task<IReadOnlyList<ApplicationPackage>> SearchAsync(string query, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}

/// <summary>
/// Keeps the saved instance by reference, so tests can assert it with Assert.Same; a load before
/// any save returns the default settings.
/// </summary>
internal sealed class MemorySettingsStore : ISettingsStore
{
    public UserSettings? Saved { get; private set; }

    public Task<UserSettings> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Saved ?? UserSettings.Default);

    public Task SaveAsync(UserSettings settings, CancellationToken cancellationToken)
    {
        Saved = settings;
        return Task.CompletedTask;
    }
}
