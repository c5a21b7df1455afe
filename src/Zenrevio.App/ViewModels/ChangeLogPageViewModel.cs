/*
 * Lists the changes that can be reverted and reverts one when asked. LoadItemsAsync gathers three
 * kinds of entry: optimizations that have a backup, startup entries that are disabled, and
 * services with a saved start mode. Services are only listed when advanced features are on and the
 * distribution policy allows administrator actions. Each item id is tagged with a prefix naming
 * its source. PerformActionAsync reads that prefix back to send the undo to the matching service,
 * and only after the user confirms.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.App.ViewModels;

/// <summary>Reviews and restores Zenrevio's supported managed changes.</summary>
public sealed class ChangeLogPageViewModel : ModulePageViewModel
{
    /// <summary>
    /// The prefixes keep ids from the three sources apart, so a startup entry and a service both
    /// named "x" become "startup:x" and "svc:x". Matching is ordinal, so the prefix case must stay
    /// exact.
    /// </summary>
    private const string OptimizationPrefix = "opt:";
    private const string ServicePrefix = "svc:";
    private const string StartupPrefix = "startup:";
    private readonly IOptimizationService optimization;
    private readonly IStartupService startup;
    private readonly IWindowsServiceManagementService services;
    private readonly AppState state;
    private readonly IConfirmationService confirmation;

    public ChangeLogPageViewModel(
        LocalizationService localization,
        NotificationCenter notifications,
        IOptimizationService optimization,
        IStartupService startup,
        IWindowsServiceManagementService services,
        AppState state,
        IConfirmationService confirmation)
        : base(localization, notifications, "NavChanges", "ChangesDescription", undoKey: "ActionUndo")
    {
        this.optimization = optimization;
        this.startup = startup;
        this.services = services;
        this.state = state;
        this.confirmation = confirmation;
    }

    public override bool UseCompactItemLayout => true;
    public override bool UseDenseItemLayout => true;

    protected override async Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(CancellationToken cancellationToken)
    {
        var items = new List<ModuleItemViewModel>();
        foreach (OptimizationDefinition item in await optimization.DetectAsync(cancellationToken))
        {
            if (item.HasBackup)
            {
                items.Add(new ModuleItemViewModel(OptimizationPrefix + item.Id, Text(item.Name), Text(item.Description), Text("ChangeKindSetting"), false, true));
            }
        }
        foreach (StartupEntry item in await startup.GetEntriesAsync(cancellationToken))
        {
            if (!item.IsEnabled)
            {
                // A disabled startup entry counts as a change, so restoring it later means
                // enabling it again.
                items.Add(new ModuleItemViewModel(StartupPrefix + item.Id, item.Name, Text("StartupUserEntry"), Text("ChangeKindStartup"), false, true));
            }
        }
        if (state.Settings.ShowAdvancedFeatures && DistributionPolicy.AllowsAdministratorActions)
        {
            foreach (WindowsServiceInfo item in await services.GetServicesAsync(cancellationToken))
            {
                if (item.HasStartModeBackup)
                {
                    // The id is built from the service Name, not the DisplayName, because
                    // RestoreStartModeAsync receives whatever follows the prefix.
                    items.Add(new ModuleItemViewModel(ServicePrefix + item.Name, item.DisplayName, item.Description, Text("ChangeKindService"), false, true));
                }
            }
        }

        return items;
    }

    protected override async Task<ServiceActionResult> PerformActionAsync(
        ModuleItemViewModel item,
        bool undo,
        CancellationToken cancellationToken)
    {
        // Only the undo action is handled. When undo is false the Confirm call is skipped by
        // short-circuiting, so no dialog appears and "cancelled" is returned.
        if (!undo || !confirmation.Confirm(Text("ConfirmTitle"), string.Format(Text("ChangeUndoConfirm"), item.Title)))
        {
            return new ServiceActionResult(false, "cancelled");
        }
        if (item.Id.StartsWith(OptimizationPrefix, StringComparison.Ordinal))
        {
            // Slicing past the prefix recovers the source id, so "opt:abc" becomes "abc". The new
            // Progress has no handler attached, so any progress reports are dropped.
            return await optimization.UndoAsync([item.Id[OptimizationPrefix.Length..]], new Progress<OperationProgress>(), cancellationToken);
        }
        if (item.Id.StartsWith(StartupPrefix, StringComparison.Ordinal))
        {
            // Re-enabling the entry reverses the disabled state that put it on this list.
            return await startup.SetEnabledAsync(item.Id[StartupPrefix.Length..], true, cancellationToken);
        }
        if (item.Id.StartsWith(ServicePrefix, StringComparison.Ordinal))
        {
            _ = await services.GetServicesAsync(cancellationToken);
            return await services.RestoreStartModeAsync(item.Id[ServicePrefix.Length..], cancellationToken);
        }

        // This is reached for any id that carries none of the three prefixes.
        return new ServiceActionResult(false, "invalid-operation");
    }
}
