/*
 * Searches for driver updates through the Windows Update Agent COM session and installs those for
 * chosen devices. Installing runs in a separate elevated process that reports its outcome as an
 * exit code. ToElevatedExitCode and FromElevatedExitCode convert that code to and from an index in
 * the ExitCodes table, which carries only status and restart, not counts. IsValidHardwareId
 * screens the device ids passed on that process's command line and read from the registry.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Driver updates that Windows Update offers, found and installed through the Windows Update Agent.</summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsDriverUpdateClient : IDriverUpdateDiscoveryService
{
    /// <summary>
    /// First argument of the elevated process; the remaining arguments are device ids.
    /// </summary>
    public const string Flag = "--install-driver-updates";
    /// <summary>
    /// Agent search criteria: updates that are not installed, are of type Driver and are not
    /// hidden.
    /// </summary>
    private const string DriverCriteria = "IsInstalled=0 and Type='Driver' and IsHidden=0";
    /// <summary>
    /// Index of the driver-update-failed entry in ExitCodes; used for install errors and for any
    /// unknown code.
    /// </summary>
    private const int FailedExitCode = 9;

    // The elevated process reports its result through its exit code: the index in this table.
    private static readonly (string StatusCode, bool Accepted, bool RequiresRestart)[] ExitCodes =
    [
        ("driver-updates-installed", true, false),
        ("driver-updates-installed", true, true),
        ("no-driver-updates", true, false),
        ("driver-updates-partial", false, false),
        ("driver-updates-partial", false, true),
        ("windows-update-agent-unavailable", false, false),
        ("driver-search-failed", false, false),
        ("driver-download-failed", false, false),
        ("driver-license-required", false, false),
        ("driver-update-failed", false, false)
    ];

    /// <summary>
    /// A missing agent throws InvalidOperationException, and COM errors from the search propagate
    /// to the caller. The version is the trailing dotted number of the title; for example, "Vendor
    /// - Display - 31.0.101.4502" gives "31.0.101.4502", and a title without one gives an empty
    /// string. A licence that is not yet accepted is reported as required.
    /// </summary>
    public Task<IReadOnlyList<DriverUpdateInfo>> ScanAvailableAsync(CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<DriverUpdateInfo>>(() =>
        {
            dynamic session = CreateSession() ?? throw new InvalidOperationException("The Windows Update Agent is unavailable.");
            dynamic searchResult = session.CreateUpdateSearcher().Search(DriverCriteria);
            dynamic offered = searchResult.Updates;
            var updates = new List<DriverUpdateInfo>();
            for (var index = 0; index < (int)offered.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                dynamic update = offered[index];
                string title = update.Title ?? string.Empty;
                updates.Add(new DriverUpdateInfo(
                    (string)update.Identity.UpdateID,
                    title,
                    (string?)update.DriverHardwareID ?? string.Empty,
                    TitleVersion().Match(title).Groups[1].Value,
                    !(bool)update.EulaAccepted,
                    (string?)update.DriverClass));
            }

            return updates;
        }, cancellationToken);
    }

    /// <summary>
    /// Installs the offered driver updates of the given devices (all offered driver updates when none is given).
    /// Runs in the elevated <c>--install-driver-updates</c> process.
    /// </summary>
    public Task<ServiceActionResult> InstallAvailableAsync(
        IReadOnlyList<string> deviceIds,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            dynamic? session = CreateSession();
            if (session is null)
            {
                // Exit codes returned here are indexes into ExitCodes: 5 agent unavailable, 6
                // search failed, 7 download failed, 8 licence required, 2 no updates.
                return FromElevatedExitCode(5);
            }

            dynamic searchResult;
            try
            {
                searchResult = session.CreateUpdateSearcher().Search(DriverCriteria);
            }
            catch (COMException)
            {
                return FromElevatedExitCode(6);
            }

            // A device's own HardwareID and CompatibleIDs values count, compared without regard to
            // case. Ids that fail validation add nothing.
            var hardwareIds = deviceIds.SelectMany(ReadDeviceHardwareIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An empty agent update collection for the selected updates. throwOnError makes a
            // missing ProgID throw instead of passing null.
            dynamic selected = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", throwOnError: true)!)!;
            dynamic offered = searchResult.Updates;
            var licenseRequired = 0;
            for (var index = 0; index < (int)offered.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                dynamic update = offered[index];
                // The device filter applies only when devices were given; with an empty list every
                // offered driver update qualifies.
                if (deviceIds.Count > 0 && !hardwareIds.Contains((string?)update.DriverHardwareID ?? string.Empty))
                {
                    continue;
                }

                // A licence is never accepted on the user's behalf.
                if (!(bool)update.EulaAccepted)
                {
                    licenseRequired++;
                    continue;
                }

                selected.Add(update);
            }

            int count = selected.Count;
            if (count == 0)
            {
                // Licence-required wins only when nothing at all could be selected.
                return FromElevatedExitCode(licenseRequired > 0 ? 8 : 2);
            }

            // Progress is reported at 10, 50 and 100 percent, each with a message key.
            progress.Report(new OperationProgress(10, "driver.download"));
            try
            {
                dynamic downloader = session.CreateUpdateDownloader();
                downloader.Updates = selected;
                downloader.Download();
            }
            catch (COMException)
            {
                return FromElevatedExitCode(7);
            }

            // Cancellation is checked between download and install, but not during either COM
            // call.
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new OperationProgress(50, "driver.install"));
            dynamic result;
            try
            {
                dynamic installer = session.CreateUpdateInstaller();
                installer.Updates = selected;
                result = installer.Install();
            }
            catch (COMException)
            {
                return FromElevatedExitCode(FailedExitCode);
            }

            var succeeded = 0;
            // Result indexes follow the order of the selected collection, so index runs over
            // exactly count updates.
            for (var index = 0; index < count; index++)
            {
                // OperationResultCode: 2 succeeded, 3 succeeded with errors.
                if ((int)result.GetUpdateResult(index).ResultCode is 2 or 3)
                {
                    succeeded++;
                }
            }

            bool restart = result.RebootRequired;
            progress.Report(new OperationProgress(100, "driver.completed"));
            // Updates skipped for their licence were selected too, so they count as not installed.
            return succeeded == count && licenseRequired == 0
                ? new ServiceActionResult(true, "driver-updates-installed", restart, succeeded, 0)
                : succeeded == 0
                    ? new ServiceActionResult(false, "driver-update-failed", restart, 0, count + licenseRequired)
                    : new ServiceActionResult(false, "driver-updates-partial", restart, succeeded, count - succeeded + licenseRequired);
        }, cancellationToken);
    }

    public static bool IsAdministrator() => WindowsElevation.IsAdministrator();

    /// <summary>The elevated mode takes its flag first and then only device ids.</summary>
    public static bool IsPrivilegedInvocationAllowed(IReadOnlyList<string> args, bool isSupportedWindows, bool isAdministrator)
        => WindowsElevation.IsInvocationAllowed(args, Flag, isSupportedWindows, isAdministrator)
            && args.Skip(1).All(IsValidHardwareId);

    /// <summary>
    /// Matches the first entry with the same status and restart flag; for example, installed with a
    /// restart gives 1. A pair not in the table, such as no-driver-updates with a restart, gives 9.
    /// </summary>
    public static int ToElevatedExitCode(ServiceActionResult result)
    {
        int index = Array.FindIndex(ExitCodes, entry =>
            entry.StatusCode == result.StatusCode && entry.RequiresRestart == result.RequiresRestart);
        return index < 0 ? FailedExitCode : index;
    }

    public static ServiceActionResult FromElevatedExitCode(int exitCode)
    {
        // Codes outside 0–9, including negative ones, fall back to the driver-update-failed entry.
        var (statusCode, accepted, requiresRestart) = exitCode >= 0 && exitCode < ExitCodes.Length
            ? ExitCodes[exitCode]
            : ExitCodes[FailedExitCode];
        return new ServiceActionResult(accepted, statusCode, requiresRestart);
    }

    /// <summary>A device-instance or hardware id (<c>PCI\VEN_8086&amp;DEV_1234\3&amp;11583659&amp;0&amp;10</c>); never an option.</summary>
    public static bool IsValidHardwareId(string value)
    {
        // A leading '-' or '\' is rejected, so a value can never pass as a command-line option or
        // a rooted path.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 200 || value[0] is '-' or '\\')
        {
            return false;
        }

        // The id needs a non-empty ASCII letter-or-digit prefix before its first backslash, such
        // as "PCI". Every character must then come from the allowed set.
        int separator = value.IndexOf('\\');
        return separator > 0
            && value[..separator].All(char.IsAsciiLetterOrDigit)
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '\\' or '&' or '_' or '-' or '.' or '{' or '}' or '#' or '+');
    }

    /// <summary>
    /// Returns null both when the ProgID is not registered and when creating the session fails.
    /// ClientApplicationID names this program to the agent.
    /// </summary>
    private static dynamic? CreateSession()
    {
        var type = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (type is null)
        {
            return null;
        }

        try
        {
            dynamic session = Activator.CreateInstance(type)!;
            session.ClientApplicationID = "Zenrevio";
            return session;
        }
        catch (COMException)
        {
            return null;
        }
    }

    private static IEnumerable<string> ReadDeviceHardwareIds(string deviceId)
    {
        // Validated again here, since the id becomes part of a registry path.
        if (!IsValidHardwareId(deviceId))
        {
            return [];
        }

        // A missing key leaves key null, which yields no ids. Values that are not string arrays
        // are ignored.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + deviceId);
        // ToArray reads all values before the using declaration disposes the key.
        return new[] { "HardwareID", "CompatibleIDs" }
            .SelectMany(name => key?.GetValue(name) as string[] ?? [])
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .Select(static id => id.Trim())
            .ToArray();
    }

    /// <summary>
    /// Captures two to four dot-separated number groups at the end of the title, allowing trailing
    /// whitespace.
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d+){1,3})\s*$")]
    private static partial Regex TitleVersion();
}
