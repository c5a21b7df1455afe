/*
 * Reads and changes the packaged app's startup task through the Windows StartupTask API. Results
 * are reported as codes in ServiceActionResult, and a task that cannot be obtained counts as
 * unavailable.
 */
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Windows.ApplicationModel;

namespace Zenrevio.App.Services;

public sealed class StoreStartupTaskService : ITaskSchedulerService
{
    /// <summary>
    /// StartupTask.GetAsync looks up the task by this id in the app package manifest.
    /// </summary>
    private const string TaskId = "ZenrevioStartup";

    public async Task<bool> IsStartupEnabledAsync(CancellationToken cancellationToken)
    {
        var task = await TryGetTaskAsync().ConfigureAwait(false);
        // A missing task reads as not enabled.
        return task?.State is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
    }

    public async Task<ServiceActionResult> SetStartupEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        // The token is checked only here and while waiting on the enable request; the lookup and
        // Disable ignore it.
        cancellationToken.ThrowIfCancellationRequested();
        var task = await TryGetTaskAsync().ConfigureAwait(false);
        if (task is null)
        {
            return new ServiceActionResult(false, "startup-unavailable", false);
        }

        if (!enabled)
        {
            // A policy-enabled task cannot be turned off from the app, so a locked code is
            // returned instead.
            if (task.State == StartupTaskState.EnabledByPolicy)
            {
                return new ServiceActionResult(false, "startup-locked-by-policy", false);
            }

            task.Disable();
            return new ServiceActionResult(true, "startup-disabled", false);
        }

        // RequestEnableAsync is called only when the task is not already enabled. In that case its
        // returned state decides the result code.
        var state = task.State is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy
            ? task.State
            : await task.RequestEnableAsync().AsTask(cancellationToken).ConfigureAwait(false);
        return state switch
        {
            StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy =>
                new ServiceActionResult(true, "startup-enabled", false),
            StartupTaskState.DisabledByUser => new ServiceActionResult(false, "startup-disabled-by-user", false),
            StartupTaskState.DisabledByPolicy => new ServiceActionResult(false, "startup-locked-by-policy", false),
            _ => new ServiceActionResult(false, "startup-enable-failed", false)
        };
    }

    /// <summary>
    /// Any failure, including running without package identity, becomes null, which callers report
    /// as startup-unavailable.
    /// </summary>
    private static async Task<StartupTask?> TryGetTaskAsync()
    {
        try
        {
            return await StartupTask.GetAsync(TaskId).AsTask().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
