/*
 * Switches background start at sign-in on or off by creating or deleting a logon task through the
 * Task Scheduler COM service, used late-bound through dynamic. Each call connects afresh and works
 * in the root folder with a task name built once per process from the current user's SID. Either
 * switch first deletes the app's own per-user Run value, so only the task can start it.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Starts Zenrevio in the background at sign-in through a per-user Task Scheduler logon task.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTaskSchedulerService : ITaskSchedulerService
{
    /// <summary>
    /// Name of the per-user Run value that RemoveOwnedRegistryStartup deletes.
    /// </summary>
    private const string OwnedRunValue = "Zenrevio";
    private const int TaskTriggerLogon = 9;
    private const int TaskActionExec = 0;
    /// <summary>
    /// Create-or-update lets a repeated enable overwrite an existing task instead of failing.
    /// </summary>
    private const int TaskCreateOrUpdate = 6;
    private const int TaskLogonInteractiveToken = 3;
    private const int TaskInstancesIgnoreNew = 2;

    /// <summary>Task names are machine-wide, so each user has its own task.</summary>
    private static readonly string TaskName = CreateTaskName();

    public Task<bool> IsStartupEnabledAsync(CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            dynamic? task = FindTask(Connect().GetFolder("\\"));
            // Startup counts as on only when the task exists and its Enabled flag is set.
            return task is not null && (bool)task.Enabled;
        }, cancellationToken);

    public Task<ServiceActionResult> SetStartupEnabledAsync(bool enabled, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            try
            {
                // An entry of an older build would start Zenrevio a second time, or after disabling.
                RemoveOwnedRegistryStartup();
                var service = Connect();
                var folder = service.GetFolder("\\");
                if (!enabled)
                {
                    // The task is deleted only when it was found, so disabling without a task
                    // still succeeds.
                    if (FindTask(folder) is not null)
                    {
                        folder.DeleteTask(TaskName, 0);
                    }

                    return new ServiceActionResult(true, "startup-disabled", false);
                }

                var executable = Environment.ProcessPath;
                // Without a known executable path nothing is registered.
                if (string.IsNullOrEmpty(executable))
                {
                    return new ServiceActionResult(false, "startup-enable-failed", false);
                }

                using var identity = WindowsIdentity.GetCurrent();
                var user = identity.Name;
                dynamic definition = service.NewTask(0);
                definition.RegistrationInfo.Description = "Starts Zenrevio in the background when you sign in.";
                // The task runs as the signed-in user with an interactive token, so no password is
                // stored and it runs only while that user is logged on.
                definition.Principal.UserId = user;
                definition.Principal.LogonType = TaskLogonInteractiveToken;
                definition.Settings.DisallowStartIfOnBatteries = false;
                definition.Settings.StopIfGoingOnBatteries = false;
                // No battery limits; "PT0S" removes the run time limit, and a second trigger while
                // the app is running starts no new instance.
                definition.Settings.ExecutionTimeLimit = "PT0S";
                definition.Settings.MultipleInstances = TaskInstancesIgnoreNew;
                dynamic trigger = definition.Triggers.Create(TaskTriggerLogon);
                // The trigger fires only at this user's logon, not at anyone's.
                trigger.UserId = user;
                dynamic action = definition.Actions.Create(TaskActionExec);
                action.Path = executable;
                action.Arguments = "--background";
                action.WorkingDirectory = Path.GetDirectoryName(executable);
                // Registered with null user and password, using the same interactive logon type as
                // the principal.
                folder.RegisterTaskDefinition(TaskName, definition, TaskCreateOrUpdate, null, null, TaskLogonInteractiveToken, null);
                return new ServiceActionResult(true, "startup-enabled", false);
            }
            catch (Exception exception) when (exception is COMException or UnauthorizedAccessException)
            {
                // The failure key follows the requested direction.
                return new ServiceActionResult(false, enabled ? "startup-enable-failed" : "startup-disable-failed", false);
            }
        }, cancellationToken);

    /// <summary>Removes the Run value through which Zenrevio could start itself, leaving startup to the task or the Store.</summary>
    public static void RemoveOwnedRegistryStartup()
    {
        // Only the per-user key is touched; a missing key or value changes nothing.
        using var run = Registry.CurrentUser.OpenSubKey(WindowsStartupService.RunPath, writable: true);
        run?.DeleteValue(OwnedRunValue, throwOnMissingValue: false);
    }

    private static string CreateTaskName()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // A SID that can't be read leaves only the fixed prefix as the name.
        return "Zenrevio Startup " + identity.User?.Value;
    }

    private static dynamic Connect()
    {
        // throwOnError makes a missing ProgID throw instead of returning null, and Connect without
        // arguments attaches to the local service as the current user.
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!)!;
        service.Connect();
        return service;
    }

    private static dynamic? FindTask(dynamic folder)
    {
        try
        {
            // GetTask throws for a missing task, and the caught types turn that into null.
            return folder.GetTask(TaskName);
        }
        catch (Exception exception) when (exception is COMException or FileNotFoundException)
        {
            return null;
        }
    }
}
