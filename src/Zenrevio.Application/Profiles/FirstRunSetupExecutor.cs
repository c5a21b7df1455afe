/*
 * Runs a setup plan step by step. Optimization steps go to IOptimizationService and application or
 * runtime-dependency steps go to IWinGetService, each step with a single target. Every state
 * change goes through a SetupPlanProgress tracker that all steps share, and the snapshot it
 * produces is passed to the caller's progress sink. ExecuteAsync returns the last snapshot once
 * every step has been given a final state.
 */
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Application.Profiles;

public sealed class FirstRunSetupExecutor
{
    private readonly IOptimizationService optimizations;
    private readonly IWinGetService applications;

    public FirstRunSetupExecutor(IOptimizationService optimizations, IWinGetService applications)
    {
        this.optimizations = optimizations;
        this.applications = applications;
    }

    public async Task<SetupProgressSnapshot> ExecuteAsync(SetupPlan plan, IProgress<SetupProgressSnapshot> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(progress);
        
        var tracker = new SetupPlanProgress(plan);
        SetupProgressSnapshot? latest = null;
        
        // Steps run grouped by the numeric order of their kind, then by id compared ordinally,
        // whatever order the plan lists them in.
        foreach (var step in plan.Steps.OrderBy(static step => step.Kind).ThenBy(static step => step.Id, StringComparer.Ordinal))
        {
            // Once cancellation is requested, the loop does not break: each remaining step is
            // still reported as Cancelled, so the tracker holds a final state for every step.
            if (cancellationToken.IsCancellationRequested)
            {
                latest = Report(tracker, progress, step.Id, SetupStepState.Cancelled, 100, "cancelled");
                continue;
            }

            latest = Report(tracker, progress, step.Id, SetupStepState.Running, 0, "starting");
            // Sub-progress from a service is passed on as a Running report for the current step.
            // Its percentage is passed through without clamping.
            IProgress<OperationProgress> inlineProgress = new InlineProgress<OperationProgress>(value =>
                latest = Report(tracker, progress, step.Id, SetupStepState.Running, value.Percentage, value.StatusText));
            
            try
            {
                // A step kind with no matching case is not thrown; it becomes a result that is not
                // accepted, and the step is recorded as Failed with status code unsupported-step.
                var result = step.Kind switch
                {
                    SetupStepKind.Optimization => await optimizations.ApplyAsync([step.TargetId], inlineProgress, cancellationToken).ConfigureAwait(false),
                    SetupStepKind.Application or SetupStepKind.RuntimeDependency => await applications.InstallAsync([step.TargetId], inlineProgress, cancellationToken).ConfigureAwait(false),
                    _ => new ServiceActionResult(false, "unsupported-step", false, 0, 0)
                };
                latest = Report(tracker, progress, step.Id, result.Accepted ? SetupStepState.Succeeded : SetupStepState.Failed, 100, result.StatusCode);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not rethrown. The loop goes on, and the check at the top of the
                // loop marks the later steps Cancelled if the token is cancelled.
                latest = Report(tracker, progress, step.Id, SetupStepState.Cancelled, 100, "cancelled");
            }
            catch (Exception)
            {
                // A step that throws is recorded as Failed and the steps after it still run.
                latest = Report(tracker, progress, step.Id, SetupStepState.Failed, 100, "operation-failed");
            }
        }
        
        // latest is null only when the plan has no steps, because every step reports at least
        // once.
        return latest ?? throw new InvalidOperationException("The setup plan did not contain a runnable step.");
    }

    /// <summary>
    /// Updates the shared tracker, passes its snapshot to the caller, and returns the snapshot so
    /// the loop can keep track of the latest one.
    /// </summary>
    private static SetupProgressSnapshot Report(SetupPlanProgress tracker, IProgress<SetupProgressSnapshot> progress, string stepId, SetupStepState state, double percentage, string statusCode)
    {
        var snapshot = tracker.Report(stepId, state, percentage, statusCode);
        progress.Report(snapshot);
        return snapshot;
    }

    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
