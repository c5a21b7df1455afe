/*
 * Lists startup entries from IStartupService, led by a boot-time row when an
 * IBootPerformanceService is supplied, and toggles an entry's enabled state after confirmation.
 * The boot data also marks enabled entries with the delay that BootEventParser finds for them
 * among the boot record's slow apps. The enable-or-disable direction is read back from the status
 * text shown on the row.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App.ViewModels;

public sealed class StartupPageViewModel : ModulePageViewModel
{
    private readonly IStartupService service;
    private readonly IConfirmationService confirmation;
    private readonly IBootPerformanceService? bootPerformance;

    public StartupPageViewModel(
        LocalizationService localization,
        NotificationCenter notifications,
        IStartupService service,
        IConfirmationService confirmation,
        IBootPerformanceService? bootPerformance = null
    )
        : base(localization, notifications, "NavStartup", "StartupDescription", "ActionToggle")
    {
        this.service = service;
        this.confirmation = confirmation;
        this.bootPerformance = bootPerformance;
    }

    public override bool UseCompactItemLayout => true;

    public override bool UseDenseItemLayout => true;

    protected override async Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(
        CancellationToken cancellationToken
    )
    {
        // With no boot service this stays null, and every boot-dependent step below is skipped.
        var boot = bootPerformance is null
            ? null
            : await bootPerformance.GetAsync(cancellationToken);
        var items = new List<ModuleItemViewModel>();

        // The administrator notice takes precedence. Otherwise a boot row appears only when a
        // duration is known, and with neither there is no boot row.
        if (boot?.NeedsAdministrator == true)
        {
            items.Add(new(
                "boot-info",
                Text("BootTimeTitle"),
                Text("BootTimeNeedsAdministrator"),
                "—",
                IsOn: false,
                CanAct: false
            ));
        }
        else if (boot?.Duration is { } duration)
        {
            // The detail is the last boot start in the culture's short general date/time format,
            // or empty when unknown. The seconds are rounded, so 41.6 shows as 42.
            items.Add(new(
                "boot-info",
                Text("BootTimeTitle"),
                boot.LastBootStart?.ToString("g") ?? string.Empty,
                string.Format(Text("SecondsFormat"), Math.Round(duration.TotalSeconds)),
                IsOn: false,
                CanAct: false
            ));
        }

        var entries = await service.GetEntriesAsync(cancellationToken);
        foreach (var entry in entries)
        {
            var status = Text(entry.IsEnabled ? "StatusEnabled" : "StatusDisabled");
            // Only enabled entries get a delay. The delay text replaces the plain "enabled"
            // status.
            if (entry.IsEnabled
                && boot is not null
                && BootEventParser.TryGetDelay(entry.Name, boot.SlowApps, out var delaySeconds))
            {
                status = string.Format(Text("BootDelayFormat"), delaySeconds);
            }

            items.Add(new(
                entry.Id,
                entry.Name,
                Text(entry.Impact == "system" ? "StartupSystemEntry" : "StartupUserEntry"),
                status,
                IsOn: entry.IsEnabled,
                CanAct: true
            ));
        }

        return items;
    }

    protected override Task<ServiceActionResult> PerformActionAsync(
        ModuleItemViewModel item,
        bool undo,
        CancellationToken cancellationToken
    )
    {
        // The boot row is informational, so acting on it is reported as cancelled.
        if (item.Id == "boot-info")
        {
            return Task.FromResult(new ServiceActionResult(false, "cancelled"));
        }

        // Any status other than the localized disabled text, including a delay text, means the
        // entry is enabled, so the action disables it.
        var enable = item.Status == Text("StatusDisabled");
        if (!confirmation.Confirm(
                Text("ConfirmTitle"),
                string.Format(Text(enable ? "StartupEnableConfirm" : "StartupDisableConfirm"), item.Title)
            ))
        {
            return Task.FromResult(new ServiceActionResult(false, "cancelled"));
        }

        return service.SetEnabledAsync(item.Id, enable, cancellationToken);
    }
}
