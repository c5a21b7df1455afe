/*
 * Lists installed Windows services through WMI and starts, stops or restarts one service at a
 * time, changes its start mode, or restores it. Each request goes through RunAsync, which checks
 * the edition policy and the service name. It then either calls ExecutePrivilegedAsync directly
 * when the process is already elevated, or relaunches the current executable elevated with Flag,
 * the name and the action, and reads the same exit codes back. The first start mode that is
 * changed is saved under BackupKey in HKLM; a restore writes it back and deletes it, and
 * GetServicesAsync reports which services have a saved mode. Essential and launch-protected
 * services are listed, but any change to them is refused.
 */
using System.ComponentModel;
using System.Management;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Lists Windows services and starts, stops, restarts them or changes their start mode. A change runs in an
/// elevated <c>--manage-service</c> process unless this one is elevated; the first start mode of a changed
/// service is kept under HKLM so that it can be restored, also by the uninstaller.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceManagementService : IWindowsServiceManagementService
{
    /// <summary>
    /// This is the command-line flag for the elevated mode, which IsPrivilegedInvocationAllowed
    /// expects to be followed by a service name and an action.
    /// </summary>
    public const string Flag = "--manage-service";
    /// <summary>
    /// Lives under HKLM and holds one string value per service: the first start mode this code
    /// replaced.
    /// </summary>
    private const string BackupKey = @"Software\Zenrevio\Backups\Services";
    private const string RestoreAction = "restore";
    /// <summary>
    /// These are the exit codes of the elevated mode. RunAsync maps each to a result code, and any
    /// code not listed counts as a general failure.
    /// </summary>
    private const int SucceededExitCode = 0;
    private const int FailedExitCode = 1;
    private const int NotFoundExitCode = 2;
    private const int NoBackupExitCode = 3;
    private const int TimeoutExitCode = 4;
    /// <summary>
    /// This is how long Start and Stop wait for the target status before WaitForStatus throws the
    /// timeout that becomes TimeoutExitCode.
    /// </summary>
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Only these lowercase names are accepted, compared ordinally. Apart from restore and the
    /// start and stop verbs, they are start modes that are parsed back to WindowsServiceStartMode,
    /// ignoring case.
    /// </summary>
    private static readonly string[] Actions = ["start", "stop", "restart", "automatic", "manual", "disabled", RestoreAction];

    // Services whose stop or disabling breaks the session; they are shown but never changed.
    private static readonly HashSet<string> EssentialServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "BFE", "BrokerInfrastructure", "CoreMessagingRegistrar", "CryptSvc", "DcomLaunch", "Dhcp", "Dnscache",
        "EventLog", "gpsvc", "LSM", "mpssvc", "nsi", "PlugPlay", "Power", "ProfSvc", "RpcEptMapper", "RpcSs",
        "SamSs", "Schedule", "SENS", "SystemEventsBroker", "Themes", "TrustedInstaller", "WinDefend", "Winmgmt"
    };

    /// <summary>
    /// Used only by RunAsync, to relaunch this executable elevated.
    /// </summary>
    private readonly IWindowsCommandRunner runner = new WindowsCommandRunner();

    public Task<IReadOnlyList<WindowsServiceInfo>> GetServicesAsync(CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<WindowsServiceInfo>>(() =>
        {
            HashSet<string> backedUp;
            using (var backups = Registry.LocalMachine.OpenSubKey(BackupKey))
            {
                // Holds the names of services with a saved start mode, matched ignoring case; a
                // missing backup key gives an empty set.
                backedUp = new HashSet<string>(backups?.GetValueNames() ?? [], StringComparer.OrdinalIgnoreCase);
            }

            var services = new List<WindowsServiceInfo>();
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DisplayName, State, StartMode, Description FROM Win32_Service");
            using var results = searcher.Get();
            foreach (ManagementBaseObject service in results)
            {
                // Each WMI object is disposed right after it is read, and cancellation is checked
                // once per service.
                using (service)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Rows without a usable name are skipped.
                    if (service["Name"] is not string name || name.Length == 0)
                    {
                        continue;
                    }

                    // A service is offered as changeable only when the edition allows
                    // administrator actions, it is not protected, and its name passes
                    // IsValidServiceName. These are the same checks RunAsync makes before it acts.
                    bool isProtected = IsProtected(name);
                    services.Add(new WindowsServiceInfo(
                        name,
                        service["DisplayName"] as string ?? name,
                        service["State"] as string ?? "Unknown",
                        service["StartMode"] as string ?? "Unknown",
                        service["Description"] as string ?? string.Empty,
                        isProtected,
                        DistributionPolicy.AllowsAdministratorActions && !isProtected && IsValidServiceName(name),
                        backedUp.Contains(name)));
                }
            }

            // Sorts by display name in the current culture, ignoring case.
            return services.OrderBy(service => service.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }, cancellationToken);
    }

    public Task<ServiceActionResult> SetRunningAsync(string serviceName, bool running, CancellationToken cancellationToken)
        => RunAsync(serviceName, running ? "start" : "stop", cancellationToken);

    public Task<ServiceActionResult> RestartAsync(string serviceName, CancellationToken cancellationToken)
        => RunAsync(serviceName, "restart", cancellationToken);

    /// <summary>
    /// An undefined enum value, such as a cast integer, is refused here. A defined value becomes
    /// its lowercase name, which matches an entry in Actions.
    /// </summary>
    public Task<ServiceActionResult> SetStartModeAsync(string serviceName, WindowsServiceStartMode mode, CancellationToken cancellationToken)
        => Enum.IsDefined(mode)
            ? RunAsync(serviceName, mode.ToString().ToLowerInvariant(), cancellationToken)
            : Task.FromResult(new ServiceActionResult(false, "invalid-start-mode"));

    /// <summary>
    /// A missing backup is reported without starting the elevated process. The elevated side checks
    /// again and can still return NoBackupExitCode.
    /// </summary>
    public Task<ServiceActionResult> RestoreStartModeAsync(string serviceName, CancellationToken cancellationToken)
        => ReadBackup(serviceName) is null
            ? Task.FromResult(new ServiceActionResult(false, "no-backup"))
            : RunAsync(serviceName, RestoreAction, cancellationToken);

    /// <summary>Restores every backed-up start mode in this (elevated) process; used by <c>--prepare-uninstall</c>.</summary>
    public async Task<ServiceActionResult> RestoreAllStartModesAsync(CancellationToken cancellationToken)
    {
        string[] names;
        using (var backups = Registry.LocalMachine.OpenSubKey(BackupKey))
        {
            names = backups?.GetValueNames() ?? [];
        }

        var failed = 0;
        // Runs ExecutePrivilegedAsync in this process for each saved name, and each non-zero exit
        // counts as one failure. For example, three names with one failure give
        // services-restore-partial with 2 restored and 1 failed.
        foreach (var name in names)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await ExecutePrivilegedAsync(name, RestoreAction, cancellationToken).ConfigureAwait(false) != SucceededExitCode)
            {
                failed++;
            }
        }

        return new ServiceActionResult(
            failed == 0, failed == 0 ? "services-restored" : "services-restore-partial", false, names.Length - failed, failed);
    }

    public static bool IsAdministrator() => WindowsElevation.IsAdministrator();

    /// <summary>The elevated mode takes exactly its flag, a service name and a known action.</summary>
    public static bool IsPrivilegedInvocationAllowed(IReadOnlyList<string> args, bool isSupportedWindows, bool isAdministrator)
        => WindowsElevation.IsInvocationAllowed(args, Flag, isSupportedWindows, isAdministrator)
            && args.Count == 3
            && IsValidServiceName(args[1])
            && Actions.Contains(args[2], StringComparer.Ordinal);

    /// <summary>Carries out one action on one service as administrator and returns the exit code of the elevated mode.</summary>
    public static Task<int> ExecutePrivilegedAsync(string serviceName, string action, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // The elevated mode checks the name, protection and action again itself, because its
            // arguments come from a command line.
            if (!IsValidServiceName(serviceName) || IsProtected(serviceName) || !Actions.Contains(action, StringComparer.Ordinal))
            {
                return FailedExitCode;
            }

            using var controller = new ServiceController(serviceName);
            try
            {
                // Reading Status throws InvalidOperationException when no such service exists.
                // That is reported as NotFoundExitCode before any action is taken.
                _ = controller.Status;
            }
            catch (InvalidOperationException)
            {
                return NotFoundExitCode;
            }

            try
            {
                switch (action)
                {
                    case "start":
                        Start(controller);
                        break;
                    case "stop":
                        Stop(controller);
                        break;
                    // Restart waits for Stopped before starting, and each step has its own
                    // StatusTimeout.
                    case "restart":
                        Stop(controller);
                        Start(controller);
                        break;
                    case RestoreAction:
                        // The saved mode is deleted only after the change back has succeeded, so a
                        // failed restore keeps the backup for a later try.
                        if (ReadBackup(serviceName) is not { } original)
                        {
                            return NoBackupExitCode;
                        }

                        if (!ChangeStartMode(serviceName, original))
                        {
                            return FailedExitCode;
                        }

                        using (var backups = Registry.LocalMachine.OpenSubKey(BackupKey, writable: true))
                        {
                            backups?.DeleteValue(serviceName, throwOnMissingValue: false);
                        }

                        break;
                    default:
                        // Start types other than Automatic, Manual and Disabled, such as Boot or
                        // System, cannot be backed up, so the change is refused.
                        if (ToStartMode(controller.StartType) is not { } current)
                        {
                            return FailedExitCode;
                        }

                        // The first start mode is kept; a later change never overwrites it.
                        if (ReadBackup(serviceName) is null)
                        {
                            using var backups = Registry.LocalMachine.CreateSubKey(BackupKey);
                            backups.SetValue(serviceName, current.ToString(), RegistryValueKind.String);
                        }

                        // The action name is parsed as the mode; for example, "disabled" becomes
                        // WindowsServiceStartMode.Disabled.
                        if (!ChangeStartMode(serviceName, Enum.Parse<WindowsServiceStartMode>(action, ignoreCase: true)))
                        {
                            return FailedExitCode;
                        }

                        break;
                }

                return SucceededExitCode;
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return TimeoutExitCode;
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception
                or ManagementException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return FailedExitCode;
            }
        }, cancellationToken);
    }

    private async Task<ServiceActionResult> RunAsync(string serviceName, string action, CancellationToken cancellationToken)
    {
        // These checks run in this process before any elevation prompt: the edition policy first,
        // then name validity and protection.
        if (!DistributionPolicy.AllowsAdministratorActions)
        {
            return new ServiceActionResult(false, "store-edition-restricted");
        }

        if (!IsValidServiceName(serviceName) || IsProtected(serviceName))
        {
            return new ServiceActionResult(false, "service-protected");
        }

        int? exitCode;
        // When already elevated, the action runs in this process. Otherwise this executable is
        // relaunched elevated, and a Win32Exception from the runner, or a process path that is
        // unknown, is reported as elevation failed.
        if (IsAdministrator())
        {
            exitCode = await ExecutePrivilegedAsync(serviceName, action, cancellationToken).ConfigureAwait(false);
        }
        else if (Environment.ProcessPath is { Length: > 0 } executable)
        {
            try
            {
                exitCode = await runner.RunElevatedAsync(executable, [Flag, serviceName, action], cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Win32Exception)
            {
                return new ServiceActionResult(false, "service-elevation-failed");
            }
        }
        else
        {
            return new ServiceActionResult(false, "service-elevation-failed");
        }

        // A success reports one done; each failure reports zero done and one failed. A null from
        // the runner is reported as cancelled.
        return exitCode switch
        {
            null => new ServiceActionResult(false, "cancelled"),
            SucceededExitCode => new ServiceActionResult(true, "service-updated", false, 1),
            NotFoundExitCode => new ServiceActionResult(false, "service-not-found", false, 0, 1),
            NoBackupExitCode => new ServiceActionResult(false, "no-backup", false, 0, 1),
            TimeoutExitCode => new ServiceActionResult(false, "service-timeout", false, 0, 1),
            _ => new ServiceActionResult(false, "service-action-failed", false, 0, 1)
        };
    }

    private static void Start(ServiceController controller)
    {
        // Refresh reloads the status. A running service is left as it is, and a start that is
        // already pending is only waited on.
        controller.Refresh();
        if (controller.Status != ServiceControllerStatus.Running)
        {
            if (controller.Status != ServiceControllerStatus.StartPending)
            {
                controller.Start();
            }

            controller.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
        }
    }

    private static void Stop(ServiceController controller)
    {
        // A stopped service is left as it is, and a stop that is already pending is only waited
        // on.
        controller.Refresh();
        if (controller.Status != ServiceControllerStatus.Stopped)
        {
            if (controller.Status != ServiceControllerStatus.StopPending)
            {
                // Stop also stops the services that depend on this one.
                controller.Stop();
            }

            controller.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
        }
    }

    private static bool ChangeStartMode(string serviceName, WindowsServiceStartMode mode)
    {
        // Calls the WMI ChangeStartMode method with the mode's name, such as Manual. A return
        // value of 0 means success, and anything else gives false.
        using var service = new ManagementObject($"Win32_Service.Name='{serviceName}'");
        return Convert.ToUInt32(service.InvokeMethod("ChangeStartMode", [mode.ToString()])) == 0;
    }

    private static WindowsServiceStartMode? ReadBackup(string serviceName)
    {
        if (!IsValidServiceName(serviceName))
        {
            return null;
        }

        using var backups = Registry.LocalMachine.OpenSubKey(BackupKey);
        // A missing key or value, text that does not parse, or a number outside the enum all give
        // null. The IsDefined check rejects numeric text like "7", which TryParse alone would
        // accept.
        return Enum.TryParse(backups?.GetValue(serviceName) as string, out WindowsServiceStartMode mode) && Enum.IsDefined(mode)
            ? mode
            : null;
    }

    private static WindowsServiceStartMode? ToStartMode(ServiceStartMode mode) => mode switch
    {
        ServiceStartMode.Automatic => WindowsServiceStartMode.Automatic,
        ServiceStartMode.Manual => WindowsServiceStartMode.Manual,
        ServiceStartMode.Disabled => WindowsServiceStartMode.Disabled,
        _ => null
    };

    private static bool IsProtected(string serviceName)
    {
        if (EssentialServices.Contains(serviceName))
        {
            return true;
        }

        // Services that Windows runs as protected processes (anti-malware and the like).
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
        // A LaunchProtected value above 0 under the service's registry key also marks the service
        // as protected; a missing key or value does not.
        return key?.GetValue("LaunchProtected") is int launchProtected && launchProtected > 0;
    }

    /// <summary>
    /// Allows up to 256 characters of ASCII letters, digits, space and _ - . $ @ { }. A leading '-'
    /// is rejected so that a name cannot pass as a command-line flag, and null or whitespace-only
    /// names fail.
    /// </summary>
    private static bool IsValidServiceName(string? serviceName)
        => !string.IsNullOrWhiteSpace(serviceName)
            && serviceName.Length <= 256
            && serviceName[0] != '-'
            && serviceName.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '_' or '-' or '.' or '$' or '@' or '{' or '}' or ' ');
}
