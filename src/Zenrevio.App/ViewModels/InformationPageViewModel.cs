/*
 * Builds the system information page as a read-only list of entries from the information service's
 * key-value results. Known keys are shown first, in the fixed order of the field table, with
 * localized labels. Any memory-module keys follow, numbered from one. Per-item action and undo
 * controls are hidden. The page's single action asks the repair service to run its
 * "system-information" target.
 */
using Zenrevio.App.Resources;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using System.Windows;

namespace Zenrevio.App.ViewModels;

public sealed class InformationPageViewModel : ModulePageViewModel
{
    /// <summary>
    /// Array order sets display order. Keys missing from the service result are skipped, and each
    /// label is a resource key resolved through Text.
    /// </summary>
    private static readonly (string Key, string Label)[] Fields =
    [
        ("os", "InfoOperatingSystem"),
        ("build", "InfoBuild"),
        ("manufacturer", "InfoManufacturer"),
        ("model", "InfoModel"),
        ("bios", "InfoBios"),
        ("baseboard", "InfoBaseboard"),
        ("baseboard-version", "InfoBaseboardVersion"),
        ("baseboard-serial", "InfoBaseboardSerial"),
        ("processor", "InfoProcessor"),
        ("graphics", "InfoGraphics"),
        ("memory", "InfoMemory"),
        ("memory-slots", "InfoMemorySlots"),
        ("architecture", "InfoArchitecture"),
        ("system-drive", "InfoSystemDrive")
    ];
    private readonly ISystemInformationService _information;
    private readonly ISystemRepairService _repair;

    public InformationPageViewModel(LocalizationService localization, NotificationCenter notifications, ISystemInformationService information, ISystemRepairService repair)
        : base(localization, notifications, "NavInformation", "InformationDescription", "ActionOpenSystemInformation", isGlobalAction: true)
    {
        _information = information;
        _repair = repair;
    }

    /// <summary>
    /// Hiding both per-item controls leaves the page-wide action as the only command.
    /// </summary>
    public override Visibility ItemActionVisibility => Visibility.Collapsed;
    public override Visibility ItemUndoVisibility => Visibility.Collapsed;

    protected override async Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(CancellationToken cancellationToken)
    {
        var values = await _information.GetAsync(cancellationToken);
        var items = Fields.Where(field => values.ContainsKey(field.Key)).Select(field => new ModuleItemViewModel(field.Key, Text(field.Label), values[field.Key], Text("StatusInformation"))).ToList();
        // Numbering follows position after an ordinal sort, not the key's suffix. For example,
        // keys ending "-0" and "-1" become modules 1 and 2.
        items.AddRange(values.Where(pair => pair.Key.StartsWith("memory-module-", StringComparison.Ordinal)).OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select((pair, index) => new ModuleItemViewModel(pair.Key, string.Format(Text("InfoMemoryModuleFormat"), index + 1), pair.Value, Text("StatusInformation"))));
        return items;
    }

    protected override Task<ServiceActionResult> PerformGlobalActionAsync(CancellationToken cancellationToken) =>
        _repair.RepairAsync(["system-information"], new Progress<OperationProgress>(), cancellationToken);
}
