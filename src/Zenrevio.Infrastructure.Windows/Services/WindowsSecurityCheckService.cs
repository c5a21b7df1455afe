/*
 * Rates six security areas by reading WMI and the registry, and returns each area as a
 * SecurityCheck with a fixed weight; the six weights add up to 100. ScanAsync runs all six checks
 * on the thread pool in a fixed order. Each check maps what it reads to Good, Warning, Risk or
 * Unknown, and an absent or unreadable value gives Unknown. Antivirus and firewall share
 * ProductState, which decodes Security Center product states, and every registry check reads
 * through ReadDword.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Read-only security posture: Windows Security Center (WMI root\SecurityCenter2) for antivirus and firewall
/// products, the firewall profiles, the Windows Update service, UAC, Secure Boot and Remote Desktop from the
/// registry. Weights feed <c>SecurityScorePolicy</c>; a state that cannot be read is Unknown.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSecurityCheckService : ISecurityCheckService
{
    private const string SecurityCenter = @"root\SecurityCenter2";

    public Task<IReadOnlyList<SecurityCheck>> ScanAsync(CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<SecurityCheck>>(() =>
        [
            new("antivirus", ProductState(Products("AntiVirusProduct")), 25),
            new("firewall", FirewallState(), 20),
            new("windows-update", WindowsUpdateState(), 20),
            new("uac", UacState(), 15),
            new("secure-boot", SecureBootState(), 10),
            new("remote-desktop", RemoteDesktopState(), 10)
        ], cancellationToken);

    /// <summary>
    /// Security Center productState: bit 12 set = enabled, bit 4 set = definitions out of date.
    /// Null when Security Center is not there (e.g. Windows Server).
    /// </summary>
    public static SecurityState ProductState(IReadOnlyList<int>? productStates)
    {
        if (productStates is null)
        {
            return SecurityState.Unknown;
        }

        // Only products with bit 12 set are counted, and one enabled product with current
        // definitions is enough for Good. For example, states 0x1000 and 0x1010 together give
        // Good, 0x1010 alone gives Warning, and an empty list or only disabled products give Risk.
        var enabled = productStates.Where(state => (state & 0x1000) != 0).ToArray();
        return enabled.Length == 0
            ? SecurityState.Risk
            : enabled.Any(state => (state & 0x10) == 0) ? SecurityState.Good : SecurityState.Warning;
    }

    private static IReadOnlyList<int>? Products(string className)
    {
        var rows = WindowsSystemInformationService.Query($"SELECT productState FROM {className}", SecurityCenter);
        // An empty result means Unknown (null) only when the class itself does not exist.
        // Otherwise an empty array reaches ProductState and becomes Risk.
        return rows.Count == 0 && !Exists(className)
            ? null
            : rows.Select(row => Convert.ToInt32(row["productState"], CultureInfo.InvariantCulture)).ToArray();
    }

    // An empty list from an existing Security Center means no product is registered.
    private static bool Exists(string className)
        => WindowsSystemInformationService.Query($"SELECT * FROM meta_class WHERE __CLASS = '{className}'", SecurityCenter).Count > 0;

    private static SecurityState FirewallState()
    {
        // A Good firewall product from Security Center settles the result. Any other product state
        // falls back to the three registry firewall profiles.
        if (ProductState(Products("FirewallProduct")) == SecurityState.Good)
        {
            return SecurityState.Good;
        }

        const string policy = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
        var profiles = new[] { "DomainProfile", "StandardProfile", "PublicProfile" }
            .Select(profile => ReadDword(policy + profile, "EnableFirewall"))
            .ToArray();
        // Once at least one profile is readable, a missing EnableFirewall value counts as not
        // enabled. For example, the values 1, 1 and null give two of three enabled, which is
        // Warning.
        if (profiles.All(value => value is null))
        {
            return SecurityState.Unknown;
        }

        var enabled = profiles.Count(value => value == 1);
        return enabled == profiles.Length ? SecurityState.Good : enabled > 0 ? SecurityState.Warning : SecurityState.Risk;
    }

    private static SecurityState WindowsUpdateState()
    {
        try
        {
            using var service = new ServiceController("wuauserv");
            // A disabled update service is Risk whatever the policy says. If the service does not
            // exist, reading StartType throws InvalidOperationException, and that maps to Unknown.
            if (service.StartType == ServiceStartMode.Disabled)
            {
                return SecurityState.Risk;
            }
        }
        catch (InvalidOperationException)
        {
            return SecurityState.Unknown;
        }

        // When the service is not disabled, only a NoAutoUpdate policy value of 1 lowers the state
        // to Warning. A missing policy value counts as Good.
        return ReadDword(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate") == 1
            ? SecurityState.Warning
            : SecurityState.Good;
    }

    private static SecurityState UacState()
    {
        const string system = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        // A missing EnableLUA gives Unknown. With UAC on, only a ConsentPromptBehaviorAdmin of 0
        // lowers the state, and a missing value there counts as Good.
        return ReadDword(system, "EnableLUA") switch
        {
            null => SecurityState.Unknown,
            0 => SecurityState.Risk,
            // Administrators elevated without any prompt.
            _ when ReadDword(system, "ConsentPromptBehaviorAdmin") == 0 => SecurityState.Warning,
            _ => SecurityState.Good
        };
    }

    /// <summary>
    /// Only 1 and 0 have a meaning here; any other value, or no value, gives Unknown.
    /// </summary>
    private static SecurityState SecureBootState()
        => ReadDword(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") switch
        {
            1 => SecurityState.Good,
            0 => SecurityState.Warning,
            _ => SecurityState.Unknown
        };

    private static SecurityState RemoteDesktopState()
    {
        const string terminalServer = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        // A value of 1 refuses connections. Any other present value leaves Remote Desktop open,
        // which is Warning unless UserAuthentication is 0, and a missing UserAuthentication stays
        // Warning.
        return ReadDword(terminalServer, "fDenyTSConnections") switch
        {
            null => SecurityState.Unknown,
            1 => SecurityState.Good,
            // Open without Network Level Authentication.
            _ when ReadDword(terminalServer + @"\WinStations\RDP-Tcp", "UserAuthentication") == 0 => SecurityState.Risk,
            _ => SecurityState.Warning
        };
    }

    private static int? ReadDword(string path, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            // Only values that come back as int (DWORD) are used. A missing key, a value of
            // another type or a denied read all give null.
            return key?.GetValue(name) is int value ? value : null;
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
    }
}
