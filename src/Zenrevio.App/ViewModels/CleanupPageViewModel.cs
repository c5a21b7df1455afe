/*
 * Drives a page with two modes: cleanup categories analyzed by ICleanupService, and a disk-usage
 * browser backed by an optional IDiskAnalyzerService. The fields diskMode, showLargestFiles and
 * currentPath decide what LoadItemsAsync returns and what PerformActionAsync does with a selected
 * row. The secondary, tertiary and quaternary commands switch mode, step up one directory, and
 * toggle between folder and largest-file views. Each of those commands changes the state, raises
 * notifications through NotifyModeChanged, then calls ReloadAsync. In disk mode the main action
 * enters a folder or shows a file in Explorer instead of calling the cleanup service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.App.ViewModels;

public sealed class CleanupPageViewModel : ModulePageViewModel
{
    private readonly ICleanupService service;
    private readonly IConfirmationService confirmation;
    private readonly IDiskAnalyzerService? diskAnalyzer;
    /// <summary>
    /// Belongs to the disk scan. Each LoadDiskItemsAsync cancels the previous source and replaces
    /// it, and OnDeactivated cancels it, so a stale or abandoned scan stops.
    /// </summary>
    private CancellationTokenSource? scanCancellation;
    private AsyncRelayCommand? switchModeCommand;
    private AsyncRelayCommand? upCommand;
    private AsyncRelayCommand? switchViewCommand;
    /// <summary>
    /// Root of the drive that holds the system directory, for example "C:\\" for
    /// "C:\\Windows\\System32". The literal is used when GetPathRoot returns null. Mode switches
    /// reset to this path, and GoUpAsync never climbs above it.
    /// </summary>
    private readonly string driveRoot =
        Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
    private string currentPath;
    private bool diskMode;
    private bool showLargestFiles;

    public CleanupPageViewModel(
        LocalizationService localization,
        NotificationCenter notifications,
        ICleanupService service,
        IConfirmationService confirmation,
        IDiskAnalyzerService? diskAnalyzer = null
    )
        : base(localization, notifications, "NavCleanup", "CleanupDescription", "ActionClean")
    {
        this.service = service;
        this.confirmation = confirmation;
        this.diskAnalyzer = diskAnalyzer;
        currentPath = driveRoot;
    }

    /// <summary>
    /// Disk mode has no data source without an analyzer, so the mode switch is hidden in that case.
    /// </summary>
    public override Visibility SecondaryActionVisibility =>
        diskAnalyzer is null ? Visibility.Collapsed : Visibility.Visible;

    public override string SecondaryActionLabel =>
        Text(diskMode ? "ShowCleanupCategories" : "ShowDiskUsage");

    /// <summary>
    /// Created lazily once and reused. It cannot execute while IsBusy, so a mode switch cannot
    /// start during a load.
    /// </summary>
    public override ICommand? SecondaryActionCommand =>
        switchModeCommand ??= new AsyncRelayCommand(
            _ => SwitchModeAsync(),
            _ => !IsBusy
        );

    /// <summary>
    /// Hidden at the drive root, where GoUpAsync would have no parent to move to.
    /// </summary>
    public override Visibility TertiaryActionVisibility =>
        diskMode && !IsDriveRoot ? Visibility.Visible : Visibility.Collapsed;

    public override string TertiaryActionLabel => Text("DiskUp");

    public override ICommand? TertiaryActionCommand =>
        upCommand ??= new AsyncRelayCommand(_ => GoUpAsync(), _ => !IsBusy);

    public override Visibility QuaternaryActionVisibility =>
        diskMode ? Visibility.Visible : Visibility.Collapsed;

    public override string QuaternaryActionLabel =>
        Text(showLargestFiles ? "DiskShowFolders" : "DiskShowLargeFiles");

    public override ICommand? QuaternaryActionCommand =>
        switchViewCommand ??= new AsyncRelayCommand(_ => SwitchViewAsync(), _ => !IsBusy);

    public override string ActionLabel => Text(diskMode ? "ActionOpenFolder" : "ActionClean");

    /// <summary>
    /// Trailing separators are trimmed and case is ignored, so "D:\\Data\\" and "d:\\data" count as
    /// the same path.
    /// </summary>
    private bool IsDriveRoot =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(currentPath),
            Path.TrimEndingDirectorySeparator(driveRoot),
            StringComparison.OrdinalIgnoreCase
        );

    public override void OnDeactivated()
    {
        // Only the disk scan's own token is cancelled here. Category analysis runs on the token
        // that the base class passes in.
        scanCancellation?.Cancel();
    }

    protected override async Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(
        CancellationToken cancellationToken
    )
    {
        // Disk mode is honoured only when an analyzer exists; otherwise categories load even if
        // diskMode is set.
        if (diskMode && diskAnalyzer is not null)
        {
            // The scan uses scanCancellation rather than cancellationToken, so only OnDeactivated
            // or the next scan can stop it.
            return await LoadDiskItemsAsync(diskAnalyzer);
        }

        var results = await service.AnalyzeCategoriesAsync(cancellationToken);
        // Each category becomes one row, switched on only when it found at least one item.
        return results
            .Select(result => new ModuleItemViewModel(
                result.Id,
                Text(CleanupCategoryTitleKey(result.Id)),
                string.Format(
                    Text("CleanupDetailFormat"),
                    result.ItemCount,
                    FormatBytes(result.ReclaimableBytes)
                ),
                Text("StatusAnalyzed"),
                result.ItemCount > 0
            ))
            .ToArray();
    }

    private async Task<IReadOnlyList<ModuleItemViewModel>> LoadDiskItemsAsync(
        IDiskAnalyzerService analyzer
    )
    {
        scanCancellation?.Cancel();
        scanCancellation = new CancellationTokenSource();
        var usage = await analyzer.AnalyzeAsync(currentPath, scanCancellation.Token);
        // Clamped to 1 so an empty folder does not divide by zero. Example: an entry of 250 bytes
        // in a total of 1000 shows 25 percent.
        var total = Math.Max(1L, usage.TotalBytes);

        if (showLargestFiles)
        {
            // The row id is the full path, so PerformActionAsync can hand it straight to
            // OpenDiskItem.
            return usage.LargestFiles
                .Select(file => new ModuleItemViewModel(
                    file.FullPath,
                    file.Name,
                    file.FullPath,
                    FormatBytes(file.Bytes),
                    IsOn: true,
                    CanAct: true
                ))
                .ToArray();
        }

        // Folders show their file count plus their share of the total; files show only their
        // share.
        return usage.Children
            .Select(entry => new ModuleItemViewModel(
                entry.FullPath,
                entry.Name,
                entry.IsDirectory
                    ? string.Format(
                        Text("DiskFolderDetailFormat"),
                        entry.FileCount,
                        entry.Bytes * 100d / total
                    )
                    : string.Format(Text("DiskFileDetailFormat"), entry.Bytes * 100d / total),
                FormatBytes(entry.Bytes),
                IsOn: true,
                CanAct: true
            ))
            .ToArray();
    }

    protected override Task<ServiceActionResult> PerformActionAsync(
        ModuleItemViewModel item,
        bool undo,
        CancellationToken cancellationToken
    )
    {
        if (diskMode)
        {
            // Disk mode opens or reveals the path instead of cleaning, with no confirmation step.
            return Task.FromResult(OpenDiskItem(item.Id));
        }

        // Declining returns a failed "cancelled" result without calling the service.
        if (!confirmation.Confirm(Text("ConfirmTitle"), string.Format(Text("CleanupConfirm"), item.Title)))
        {
            return Task.FromResult(new ServiceActionResult(false, "cancelled"));
        }

        // Applies only this one category. The Progress instance has no handler, so progress
        // reports are discarded.
        return service.ApplyAsync(new[] { item.Id }, new Progress<OperationProgress>(), cancellationToken);
    }

    /// <summary>
    /// A directory becomes the new currentPath, and only the Up button's visibility is re-notified.
    /// Any other path is handed to Explorer. A failure to start Explorer comes back as
    /// "open-failed" rather than an exception.
    /// </summary>
    private ServiceActionResult OpenDiskItem(string path)
    {
        if (Directory.Exists(path))
        {
            currentPath = path;
            OnPropertyChanged(nameof(TertiaryActionVisibility));
            return new ServiceActionResult(true, "disk-opened");
        }

        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false,
            };
            // Passing "/select," and the path as separate ArgumentList entries lets .NET quote
            // each one, so paths with spaces stay intact.
            startInfo.ArgumentList.Add("/select,");
            startInfo.ArgumentList.Add(path);
            System.Diagnostics.Process.Start(startInfo);
            return new ServiceActionResult(true, "disk-revealed");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            return new ServiceActionResult(false, "open-failed");
        }
    }

    /// <summary>
    /// In disk mode every result, success or failure, shows the same scan-finished text.
    /// </summary>
    protected override string CompletionMessage(ServiceActionResult result) =>
        diskMode
            ? Text("DiskScanFinished")
            : base.CompletionMessage(result);

    private async Task SwitchModeAsync()
    {
        // Each mode switch starts over at the drive root in folder view.
        diskMode = !diskMode;
        currentPath = driveRoot;
        showLargestFiles = false;
        NotifyModeChanged();
        await ReloadAsync();
    }

    private async Task SwitchViewAsync()
    {
        showLargestFiles = !showLargestFiles;
        NotifyModeChanged();
        await ReloadAsync();
    }

    private async Task GoUpAsync()
    {
        // Example: "C:\\Users\\Public\\" is trimmed to "C:\\Users\\Public" and has the parent
        // "C:\\Users". At a root, GetDirectoryName returns null, so the path falls back to
        // driveRoot.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(currentPath));
        currentPath = string.IsNullOrEmpty(parent) ? driveRoot : parent;
        NotifyModeChanged();
        await ReloadAsync();
    }

    /// <summary>
    /// Re-raises every label and visibility that is derived from diskMode, showLargestFiles or
    /// currentPath.
    /// </summary>
    private void NotifyModeChanged()
    {
        OnPropertyChanged(nameof(SecondaryActionLabel));
        OnPropertyChanged(nameof(TertiaryActionVisibility));
        OnPropertyChanged(nameof(QuaternaryActionVisibility));
        OnPropertyChanged(nameof(QuaternaryActionLabel));
        OnPropertyChanged(nameof(ActionLabel));
    }

    /// <summary>
    /// Unknown category ids fall back to a generic localization key.
    /// </summary>
    private static string CleanupCategoryTitleKey(string categoryId) =>
        categoryId switch
        {
            "user-temp" => "UserTemporaryFiles",
            "crash-dumps" => "CrashDumpFiles",
            "browser-cache" => "BrowserCacheFiles",
            "thumbnail-cache" => "ThumbnailCacheFiles",
            "directx-shader-cache" => "DirectXShaderCacheFiles",
            "error-reports" => "ErrorReportFiles",
            _ => "CleanupOtherFiles",
        };
}
