using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Power plans, hibernation, fast startup and power reports through powercfg. Changes to machine-wide
/// state run elevated; reading the plan list and switching plans do not need it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsPowerManagementService : IPowerManagementService
{
    /// <summary>Built-in Ultimate Performance scheme, hidden on most editions until duplicated.</summary>
    public static readonly Guid UltimatePerformanceTemplate = new("e9a42b02-d5df-448d-aa00-03f14749eb61");

    /// <summary>Fixed id of Zenrevio's copy of the template, so it is found again instead of duplicated twice.</summary>
    public static readonly Guid ZenrevioUltimatePerformance = new("5a7d2e3c-8f41-4b6a-9c0e-2d1f7b9a6e54");

    // Byte offsets in SYSTEM_POWER_CAPABILITIES (all BOOLEAN).
    private const int SystemS4 = 6;
    private const int HiberFilePresent = 8;
    private const int SystemBatteriesPresent = 30;
    private const string SessionManagerPower = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
    private readonly IWindowsCommandRunner runner;

    public WindowsPowerManagementService()
        : this(new WindowsCommandRunner())
    {
    }

    internal WindowsPowerManagementService(IWindowsCommandRunner runner)
    {
        this.runner = runner;
    }

    public async Task<IReadOnlyList<PowerPlanInfo>> GetPlansAsync(CancellationToken cancellationToken)
    {
        var result = await runner.RunCapturedAsync("powercfg.exe", ["/list"], cancellationToken).ConfigureAwait(false);
        // A non-zero exit gives an empty list rather than an error, so callers cannot tell a
        // failed query from a machine with no schemes.
        return result.ExitCode == 0 ? ParsePlans(result.StandardOutput) : [];
    }

    public async Task<ServiceActionResult> SetActivePlanAsync(Guid planId, CancellationToken cancellationToken)
    {
        var result = await runner.RunCapturedAsync("powercfg.exe", ["/setactive", planId.ToString("D")], cancellationToken).ConfigureAwait(false);
        return new ServiceActionResult(result.ExitCode == 0, result.ExitCode == 0 ? "power-plan-activated" : "power-plan-failed", false);
    }

    public Task<PowerFeatureState> GetHibernationStateAsync(CancellationToken cancellationToken)
    {
        var (supported, enabled) = ReadHibernation();
        // Unsupported wins over the enabled flag, so a machine without S4 never reports "enabled".
        return Task.FromResult(new PowerFeatureState(supported, enabled, supported ? enabled ? "enabled" : "disabled" : "unsupported"));
    }

    public Task<ServiceActionResult> SetHibernationAsync(bool enabled, CancellationToken cancellationToken)
        => RunElevatedAsync("powercfg.exe", ["/hibernate", enabled ? "on" : "off"], enabled ? "hibernation-enabled" : "hibernation-disabled", cancellationToken);

    public Task<PowerFeatureState> GetFastStartupStateAsync(CancellationToken cancellationToken)
    {
        // Fast startup writes the kernel to the hibernation file, so it needs hibernation on.
        var (supported, hibernation) = ReadHibernation();
        using var key = Registry.LocalMachine.OpenSubKey(SessionManagerPower);
        // Only a boxed int 1, which is how a REG_DWORD reads, counts as on; a missing key, a
        // missing value or any other type reads as off.
        var enabled = key?.GetValue("HiberbootEnabled") is 1;
        // Precedence is unsupported, then hibernation off, then the registry value, so with
        // hibernation off the feature reports not supported whatever HiberbootEnabled holds.
        return Task.FromResult(!supported
            ? new PowerFeatureState(false, false, "unsupported")
            : !hibernation
                ? new PowerFeatureState(false, false, "hibernation-disabled")
                : new PowerFeatureState(true, enabled, enabled ? "enabled" : "disabled"));
    }

    public Task<ServiceActionResult> SetFastStartupAsync(bool enabled, CancellationToken cancellationToken)
        => RunElevatedAsync(
            "reg.exe",
            ["add", @"HKLM\" + SessionManagerPower, "/v", "HiberbootEnabled", "/t", "REG_DWORD", "/d", enabled ? "1" : "0", "/f"],
            enabled ? "fast-startup-enabled" : "fast-startup-disabled",
            cancellationToken);

    public async Task<ServiceActionResult> EnsureUltimatePerformanceAsync(CancellationToken cancellationToken)
    {
        var plans = await GetPlansAsync(cancellationToken).ConfigureAwait(false);
        // If the template itself is listed, it is activated as is and no copy is made.
        var existing = plans.FirstOrDefault(plan => plan.Id == ZenrevioUltimatePerformance || plan.Id == UltimatePerformanceTemplate);
        if (existing is null)
        {
            var created = await RunElevatedAsync(
                "powercfg.exe",
                ["/duplicatescheme", UltimatePerformanceTemplate.ToString("D"), ZenrevioUltimatePerformance.ToString("D")],
                "ultimate-performance-created",
                cancellationToken).ConfigureAwait(false);
            // A declined or failed duplicate stops here and returns its own code, so activation is
            // never tried against a scheme that does not exist.
            if (!created.Accepted)
            {
                return created;
            }
        }

        // Existing is null only when the copy was just created, so the fixed id is the scheme to
        // activate.
        var activated = await SetActivePlanAsync(existing?.Id ?? ZenrevioUltimatePerformance, cancellationToken).ConfigureAwait(false);
        return activated.Accepted ? new ServiceActionResult(true, "ultimate-performance-active", false) : activated;
    }

    public Task<string?> CreateBatteryReportAsync(CancellationToken cancellationToken)
        => CreateReportAsync(PowerReportKind.Battery, cancellationToken);

    public Task<string?> CreateEnergyReportAsync(CancellationToken cancellationToken)
        => CreateReportAsync(PowerReportKind.Energy, cancellationToken);

    /// <summary>Reads "powercfg /list": one line per scheme with its GUID, its name in parentheses and '*' on the active one, in any display language.</summary>
    public static IReadOnlyList<PowerPlanInfo> ParsePlans(string output)
    {
        var plans = new List<PowerPlanInfo>();
        // Null output is treated as no schemes.
        foreach (Match match in PlanLine().Matches(output ?? string.Empty))
        {
            // The pattern only captures well-formed GUIDs, so Parse cannot throw here.
            var id = Guid.Parse(match.Groups["id"].Value);
            // A scheme id listed twice keeps its first line.
            if (plans.All(plan => plan.Id != id))
            {
                // The last flag is true only for Zenrevio's fixed copy, never for the template.
                plans.Add(PowerPlanInfo.Create(id, match.Groups["name"].Value, match.Groups["active"].Success, id == ZenrevioUltimatePerformance));
            }
        }

        return plans;
    }

    private async Task<string?> CreateReportAsync(PowerReportKind kind, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Zenrevio");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, kind == PowerReportKind.Battery ? "battery-report.html" : "energy-report.html");
        // Removes the previous run's file so the File.Exists check below reflects this run only.
        File.Delete(path);
        if (kind == PowerReportKind.Battery)
        {
            // No battery, or capabilities that cannot be read, returns null without running
            // powercfg.
            if (ReadCapabilities() is not { } capabilities || capabilities[SystemBatteriesPresent] == 0)
            {
                return null;
            }

            // The exit code is ignored; the file's presence decides the result.
            await runner.RunCapturedAsync("powercfg.exe", ["/batteryreport", "/output", path], cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The energy trace needs administrator rights; it exits non-zero when it finds problems, so the file decides.
            await runner.RunElevatedAsync("powercfg.exe", ["/energy", "/output", path, "/duration", "15"], cancellationToken).ConfigureAwait(false);
        }

        return File.Exists(path) ? path : null;
    }

    private async Task<ServiceActionResult> RunElevatedAsync(string executable, IReadOnlyList<string> arguments, string successCode, CancellationToken cancellationToken)
    {
        var exitCode = await runner.RunElevatedAsync(executable, arguments, cancellationToken).ConfigureAwait(false);
        // A null exit code from the runner is reported as "cancelled"; any non-zero exit shares
        // one failure code.
        return exitCode switch
        {
            null => new ServiceActionResult(false, "cancelled", false),
            0 => new ServiceActionResult(true, successCode, false),
            _ => new ServiceActionResult(false, "power-command-failed", false, 0, 1)
        };
    }

    private static (bool Supported, bool Enabled) ReadHibernation()
        => ReadCapabilities() is { } capabilities
            ? (capabilities[SystemS4] != 0, capabilities[HiberFilePresent] != 0)
            : (false, false);

    private static byte[]? ReadCapabilities()
    {
        // The buffer has to reach the highest offset read, which is 30.
        var capabilities = new byte[128];
        return GetPwrCapabilities(capabilities) ? capabilities : null;
    }

    /// <summary>
    /// Only the GUID, the parentheses and the trailing '*' are matched, so the wording around them
    /// can be in any language. "GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced) *" gives
    /// name "Balanced" and active true.
    /// </summary>
    [GeneratedRegex(@"(?<id>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s+\((?<name>[^\r\n]+)\)(?<active>[ \t]*\*)?")]
    private static partial Regex PlanLine();

    /// <summary>
    /// Win32 BOOLEAN is one byte, hence U1 instead of the default four-byte BOOL.
    /// </summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetPwrCapabilities([Out] byte[] capabilities);
}
