/*
 * Builds the health page from three services queried in parallel: system information, the health
 * scan, and optional security checks. Rows are ordered as the security score and checks, then
 * selected core information pairs, then health results. The only action launches the settings page
 * or program that SecurityFixTargets maps to a security check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.App.ViewModels;

public sealed class SystemHealthPageViewModel : ModulePageViewModel
{
    /// <summary>
    /// Maps each check id to a target started with shell execute. The windowsdefender: and
    /// ms-settings: entries are URIs, and "uac" is an executable in the system directory. A check
    /// is actionable only if its id appears here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SecurityFixTargets =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["antivirus"] = "windowsdefender:",
            ["firewall"] = "windowsdefender:",
            ["windows-update"] = "ms-settings:windowsupdate",
            ["uac"] = Path.Combine(Environment.SystemDirectory, "UserAccountControlSettings.exe"),
            ["secure-boot"] = "ms-settings:recovery",
            ["remote-desktop"] = "ms-settings:remotedesktop",
        };

    private readonly ISystemInformationService information;
    private readonly ISystemHealthService health;
    private readonly ISecurityCheckService? security;

    public SystemHealthPageViewModel(
        LocalizationService localization,
        NotificationCenter notifications,
        ISystemInformationService information,
        ISystemHealthService health,
        ISecurityCheckService? security = null
    )
        : base(localization, notifications, "NavHealth", "HealthDescription", "ActionFix")
    {
        this.information = information;
        this.health = health;
        this.security = security;
    }

    protected override async Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(
        CancellationToken cancellationToken
    )
    {
        // All three tasks start before any is awaited, so they run concurrently. WhenAll rethrows
        // a failure, and after it the .Result reads below do not block.
        var informationTask = information.GetAsync(cancellationToken);
        var healthTask = health.ScanAsync(cancellationToken);
        // Without a security service the list is empty, so neither the score row nor any check
        // rows appear.
        var securityTask = security is null
            ? Task.FromResult<IReadOnlyList<SecurityCheck>>(Array.Empty<SecurityCheck>())
            : security.ScanAsync(cancellationToken);
        await Task.WhenAll(informationTask, healthTask, securityTask);

        var items = new List<ModuleItemViewModel>();
        if (securityTask.Result.Count > 0)
        {
            // The score may be null, in which case a dash is shown.
            var score = Zenrevio.Domain.Policies.SecurityScorePolicy.Score(securityTask.Result);
            items.Add(new(
                "security-score",
                Text("SecurityScore"),
                Text("SecurityScoreDetail"),
                score is null ? "—" : $"{score}/100",
                IsOn: false,
                CanAct: false
            ));
            // Ids get a "security-" prefix that PerformActionAsync strips again. A blank detail
            // falls back to a localized key built from the state. Only non-Good checks with a
            // known target are actionable.
            items.AddRange(securityTask.Result.Select(check => new ModuleItemViewModel(
                "security-" + check.Id,
                Text(SecurityTitleKey(check.Id)),
                string.IsNullOrWhiteSpace(check.Detail)
                    ? Text("SecurityDetail" + check.State)
                    : check.Detail,
                Text("SecurityState" + check.State),
                CanAct: check.State != SecurityState.Good
                    && SecurityFixTargets.ContainsKey(check.Id)
            )));
        }

        // Only keys in CoreInformationKeys are shown, in the order the information service returns
        // them.
        items.AddRange(informationTask.Result
            .Where(pair => CoreInformationKeys.Contains(pair.Key))
            .Select(pair => new ModuleItemViewModel(
                "info-" + pair.Key,
                Text(SystemInformationKey(pair.Key)),
                pair.Value,
                Text("StatusInformation"),
                IsOn: false,
                CanAct: false
            )));
        // The health item's title is used as a localization key. Any state other than "healthy" or
        // "warning" is shown as needing attention.
        items.AddRange(healthTask.Result.Select(item => new ModuleItemViewModel(
            item.Id,
            Text(item.Title),
            item.CheckedAt.ToString("g"),
            Text(item.State switch
            {
                "healthy" => "StatusHealthy",
                "warning" => "StatusWarning",
                _ => "StatusAttention",
            }),
            IsOn: false,
            CanAct: false
        )));
        return items;
    }

    protected override Task<ServiceActionResult> PerformActionAsync(
        ModuleItemViewModel item,
        bool undo,
        CancellationToken cancellationToken
    )
    {
        // Example: "security-uac" yields "uac". Ids without the prefix, or with no mapped target,
        // return "invalid-operation".
        if (!item.Id.StartsWith("security-", StringComparison.Ordinal)
            || !SecurityFixTargets.TryGetValue(
                item.Id["security-".Length..],
                out var target
            ))
        {
            return Task.FromResult(new ServiceActionResult(false, "invalid-operation"));
        }

        try
        {
            // Shell execute is required so that URI schemes and the executable path are resolved
            // by the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target)
            {
                UseShellExecute = true,
            });
            return Task.FromResult(new ServiceActionResult(true, "opened"));
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or InvalidOperationException or FileNotFoundException)
        {
            return Task.FromResult(new ServiceActionResult(false, "open-failed"));
        }
    }

    /// <summary>
    /// Every result, including "invalid-operation" and "open-failed", shows the same message.
    /// </summary>
    protected override string CompletionMessage(ServiceActionResult result) =>
        Text("SecurityFixOpened");

    /// <summary>
    /// Unknown ids fall back to the score's title key.
    /// </summary>
    private static string SecurityTitleKey(string id) => id switch
    {
        "antivirus" => "SecurityAntivirus",
        "firewall" => "SecurityFirewall",
        "windows-update" => "SecurityWindowsUpdate",
        "uac" => "SecurityUac",
        "secure-boot" => "SecuritySecureBoot",
        "remote-desktop" => "SecurityRemoteDesktop",
        _ => "SecurityScore",
    };

    private static string SystemInformationKey(string key) => key switch
    {
        "os" => "SystemOs",
        "build" => "SystemBuild",
        "architecture" => "SystemArchitecture",
        "processor" => "SystemProcessor",
        "memory" => "SystemMemory",
        "system-drive" => "SystemDrive",
        _ => "StatusInformation",
    };

    /// <summary>
    /// A case-sensitive allow-list for the information rows; keys outside it are dropped.
    /// </summary>
    private static readonly HashSet<string> CoreInformationKeys =
    [
        "os",
        "build",
        "architecture",
        "processor",
        "memory",
        "system-drive",
    ];
}
