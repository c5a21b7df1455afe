/*
 * Lists applications in three modes cycled by the secondary action: installed desktop programs
 * (0), a catalog or WinGet search (1) and store packages (2). LoadItemsAsync picks the source for
 * the current ApplicationMode, filters it by SearchQuery and maps the results to
 * ModuleItemViewModel rows. PerformActionAsync asks for confirmation, then installs through WinGet
 * in catalog mode or uninstalls in the other two modes. After an accepted desktop uninstall, when
 * a leftover service was supplied, OfferLeftoverFoldersAsync waits for the entry to disappear and
 * then offers each remaining folder for removal one at a time.
 */
using System.IO;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.App.ViewModels;

public sealed class ApplicationsPageViewModel : ModulePageViewModel
{
    private readonly IInstalledApplicationService installedApplications;
    private readonly IApplicationCatalogService catalog;
    private readonly IWinGetService winGet;
    private readonly IConfirmationService confirmation;
    private readonly IStoreApplicationService storeApplications;
    private readonly IApplicationControlService applicationControls;
    /// <summary>
    /// The commands are built on first read and cached, so the bound command properties return the
    /// same instance every time.
    /// </summary>
    private AsyncRelayCommand? switchApplicationModeCommand;
    private AsyncRelayCommand? openApplicationCommand;
    private AsyncRelayCommand? openApplicationLocationCommand;
    /// <summary>
    /// Optional; when null, desktop uninstalls skip the leftover offer entirely.
    /// </summary>
    private readonly ILeftoverService? leftovers;
    /// <summary>
    /// Kept here so the leftover flow can publish its own notifications.
    /// </summary>
    private readonly NotificationCenter appNotifications;

    /// <summary>
    /// Substitutes the private Empty services, so store mode shows an empty list and the open
    /// actions report "not-available".
    /// </summary>
    public ApplicationsPageViewModel(LocalizationService localization, NotificationCenter notifications, IInstalledApplicationService installedApplications, IApplicationCatalogService catalog, IWinGetService winGet, IConfirmationService confirmation)
        : this(localization, notifications, installedApplications, catalog, winGet, confirmation, new EmptyStoreApplicationService(), new EmptyApplicationControlService())
    {
    }

    public ApplicationsPageViewModel(LocalizationService localization, NotificationCenter notifications, IInstalledApplicationService installedApplications, IApplicationCatalogService catalog, IWinGetService winGet, IConfirmationService confirmation, IStoreApplicationService storeApplications)
        : this(localization, notifications, installedApplications, catalog, winGet, confirmation, storeApplications, new EmptyApplicationControlService())
    {
    }

    /// <summary>
    /// The base receives resource keys for the title, description and default action label.
    /// </summary>
    public ApplicationsPageViewModel(LocalizationService localization, NotificationCenter notifications, IInstalledApplicationService installedApplications, IApplicationCatalogService catalog, IWinGetService winGet, IConfirmationService confirmation, IStoreApplicationService storeApplications, IApplicationControlService applicationControls, ILeftoverService? leftovers = null)
        : base(localization, notifications, "NavApps", "AppsDescription", "ActionUninstall")
    {
        this.leftovers = leftovers;
        appNotifications = notifications;
        this.installedApplications = installedApplications;
        this.catalog = catalog;
        this.winGet = winGet;
        this.confirmation = confirmation;
        this.storeApplications = storeApplications;
        this.applicationControls = applicationControls;
    }

    /// <summary>
    /// 0 = installed programs, 1 = catalog, 2 = store packages; only SwitchApplicationModeAsync
    /// changes it.
    /// </summary>
    public int ApplicationMode { get; private set; }

    public bool IsCatalogMode => ApplicationMode == 1;

    public bool IsStoreMode => ApplicationMode == 2;

    public override bool UseCompactItemLayout => true;

    public override System.Windows.Visibility SearchVisibility => System.Windows.Visibility.Visible;

    public override System.Windows.Visibility SecondaryActionVisibility => System.Windows.Visibility.Visible;

    /// <summary>
    /// The label names the mode a click leads to: from 0 it offers the catalog search, from 1 the
    /// store list, and from 2 the return to installed programs.
    /// </summary>
    public override string SecondaryActionLabel =>
        Text(ApplicationMode switch
        {
            0 => "FindApplications",
            1 => "ShowStoreApplications",
            _ => "ShowInstalledApplications"
        });

    /// <summary>
    /// Cannot execute while IsBusy, so the mode cannot change during a load or action.
    /// </summary>
    public override System.Windows.Input.ICommand? SecondaryActionCommand =>
        switchApplicationModeCommand ?? (switchApplicationModeCommand = new AsyncRelayCommand(_ => SwitchApplicationModeAsync(), _ => !IsBusy));

    /// <summary>
    /// Store mode also shows "uninstall", since only catalog mode installs.
    /// </summary>
    public override string ActionLabel => Text(IsCatalogMode ? "ActionInstall" : "ActionUninstall");

    /// <summary>
    /// The open and open-location buttons appear only for installed desktop programs.
    /// </summary>
    public override System.Windows.Visibility ExtraItemActionVisibility =>
        ApplicationMode == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public override string ExtraItemActionLabel => Text("ActionOpenApplication");

    /// <summary>
    /// Enabled per row: the parameter must be a ModuleItemViewModel whose CanOpen was set when the
    /// row was loaded.
    /// </summary>
    public override System.Windows.Input.ICommand? ExtraItemActionCommand =>
        openApplicationCommand ?? (openApplicationCommand = new AsyncRelayCommand(item => OpenApplicationAsync(item as ModuleItemViewModel), item => !IsBusy && item is ModuleItemViewModel viewModel && viewModel.CanOpen));

    public override System.Windows.Visibility MoreItemActionVisibility =>
        ApplicationMode == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public override string MoreItemActionLabel => Text("ActionOpenLocation");

    /// <summary>
    /// Enabled per row through CanOpenLocation, which LoadItemsAsync sets only for rows with an
    /// absolute location or icon path.
    /// </summary>
    public override System.Windows.Input.ICommand? MoreItemActionCommand =>
        openApplicationLocationCommand ?? (openApplicationLocationCommand = new AsyncRelayCommand(item => OpenApplicationLocationAsync(item as ModuleItemViewModel), item => !IsBusy && item is ModuleItemViewModel viewModel && viewModel.CanOpenLocation));

    public async Task SwitchApplicationModeAsync()
    {
        // Wraps around: from 2, (2 + 1) % 3 gives 0, back to installed programs.
        ApplicationMode = (ApplicationMode + 1) % 3;
        // Clears the query so a search typed for one source does not filter the next; in catalog
        // mode this makes the first load show the catalog rather than a WinGet search.
        SearchQuery = string.Empty;
        // Every mode-dependent property is raised here; a new property that depends on
        // ApplicationMode must be added to this list.
        OnPropertyChanged(nameof(ApplicationMode));
        OnPropertyChanged(nameof(IsCatalogMode));
        OnPropertyChanged(nameof(IsStoreMode));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(SecondaryActionLabel));
        OnPropertyChanged(nameof(ExtraItemActionVisibility));
        OnPropertyChanged(nameof(MoreItemActionVisibility));
        // Reloads only after the notifications so the list matches the new mode.
        await ReloadAsync();
    }

    protected override async Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(CancellationToken cancellationToken)
    {
        // Store mode returns early with its own filter on DisplayName or Publisher and uses
        // FullName as the row id, which PerformActionAsync later passes to UninstallAsync.
        if (IsStoreMode)
        {
            var storeItems = await storeApplications.GetInstalledAsync(cancellationToken);
            return storeItems
                .Where(item => string.IsNullOrWhiteSpace(SearchQuery)
                    || item.DisplayName.Contains(SearchQuery, StringComparison.CurrentCultureIgnoreCase)
                    || item.Publisher.Contains(SearchQuery, StringComparison.CurrentCultureIgnoreCase))
                .Select(item => new ModuleItemViewModel(item.FullName, item.DisplayName, FormatStoreDetail(item), Text(item.CanUninstall ? "StatusInstalled" : "StatusProtected"), item.CanUninstall, IconPath: item.IconPath))
                .ToArray();
        }

        IReadOnlyList<ApplicationPackage> packages;
        if (IsCatalogMode)
        {
            // An empty query shows the catalog list; any other query goes to a WinGet search whose
            // results are not filtered again here.
            packages = string.IsNullOrWhiteSpace(SearchQuery)
                ? await catalog.GetCatalogAsync(cancellationToken)
                : await winGet.SearchAsync(SearchQuery, cancellationToken);
        }
        else
        {
            // Filters installed programs locally by name or publisher, ignoring case; a null
            // Publisher counts as no match.
            var installed = await installedApplications.GetInstalledAsync(cancellationToken);
            packages = installed
                .Where(item => string.IsNullOrWhiteSpace(SearchQuery)
                    || item.Name.Contains(SearchQuery, StringComparison.CurrentCultureIgnoreCase)
                    || (item.Publisher?.Contains(SearchQuery, StringComparison.CurrentCultureIgnoreCase) ?? false))
                .ToArray();
        }

        // Catalog rows are always actionable with an "available" status. Installed rows are
        // actionable only when CanUninstall is set. CanOpen needs an absolute .exe IconPath, and
        // CanOpenLocation needs either path to be absolute.
        return packages
            .Select(item => new ModuleItemViewModel(
                item.Id,
                item.Name,
                FormatApplicationDetail(item),
                Text(IsCatalogMode ? "StatusAvailable" : item.CanUninstall ? "StatusInstalled" : "StatusProtected"),
                IsCatalogMode || item.CanUninstall,
                CanOpen: !IsCatalogMode && IsExecutablePath(item.IconPath),
                CanOpenLocation: !IsCatalogMode && (IsAbsolutePath(item.InstallLocation) || IsAbsolutePath(item.IconPath)),
                IconPath: item.IconPath,
                LocationPath: item.InstallLocation))
            .ToArray();
    }

    /// <summary>
    /// Confirmation comes first; a declined prompt returns an unaccepted "cancelled" result without
    /// calling any service.
    /// </summary>
    protected override async Task<ServiceActionResult> PerformActionAsync(ModuleItemViewModel item, bool undo, CancellationToken cancellationToken)
    {
        if (!confirmation.Confirm(Text("ConfirmTitle"), string.Format(Text(IsCatalogMode ? "InstallConfirm" : "UninstallConfirm"), item.Title)))
        {
            return new ServiceActionResult(false, "cancelled", false);
        }

        if (IsCatalogMode)
        {
            // The Progress instance has no handler, so progress reports are dropped.
            return await winGet.InstallAsync([item.Id], new Progress<OperationProgress>(), cancellationToken);
        }

        if (IsStoreMode)
        {
            // For store rows, item.Id holds the package FullName.
            return await storeApplications.UninstallAsync(item.Id, cancellationToken);
        }

        var result = await installedApplications.UninstallAsync([item.Id], new Progress<OperationProgress>(), cancellationToken);
        // The leftover offer is awaited, so the result is returned only after polling and all
        // folder prompts finish.
        if (result.Accepted && leftovers is not null)
        {
            await OfferLeftoverFoldersAsync(item, cancellationToken);
        }

        return result;
    }

    /// <summary>Confirms the uninstaller really finished, then offers (per folder, never automatic) to remove what it left on disk — the "leftover" detector.</summary>
    private async Task OfferLeftoverFoldersAsync(ModuleItemViewModel item, CancellationToken cancellationToken)
    {
        try
        {
            // Holds the last polled list, which also supplies the install paths of programs that
            // are still present.
            IReadOnlyList<ApplicationPackage> installed = Array.Empty<ApplicationPackage>();
            var gone = false;

            // Uninstallers run out of process and may return before the files are fully gone, so poll
            // for a bounded window and only scan once the entry has really disappeared from the list.
            for (var attempt = 0; attempt < 6 && !gone; attempt++)
            {
                installed = await installedApplications.GetInstalledAsync(cancellationToken);
                // Compares ids exactly; six reads with a 3-second delay after each miss give at
                // most about 18 seconds of waiting.
                gone = installed.All(package => package.Id != item.Id);
                if (!gone)
                {
                    // Cancellation ends the wait; the catch filter lets OperationCanceledException
                    // propagate to the caller.
                    await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                }
            }

            if (!gone)
            {
                // Still registered after the window (reboot pending, slow uninstaller, ...): scanning now
                // would risk flagging a plain install folder as leftover, so we skip the offer entirely.
                appNotifications.Publish(Text("LeftoverTitle"), Text("LeftoverStillInstalled"), NotificationLevel.Information);
                return;
            }

            // Paths of applications that are still installed are passed along so they are not offered.
            var stillInstalledPaths = installed.Select(package => package.InstallLocation).ToArray();

            // Reached only when leftovers is non-null, as checked by PerformActionAsync; the
            // search uses the row title, its install location and the still-installed paths.
            var candidates = await leftovers!.FindAsync(item.Title, item.LocationPath, stillInstalledPaths, cancellationToken);

            // One confirmation per folder on purpose.
            var moved = new List<string>();
            foreach (var candidate in candidates)
            {
                // Folders that need administrator rights are reported but never offered for
                // removal.
                if (candidate.NeedsAdministrator)
                {
                    appNotifications.Publish(Text("LeftoverTitle"), string.Format(Text("LeftoverNeedsAdministrator"), candidate.Path), NotificationLevel.Warning);
                    continue;
                }

                // Answers are collected first, and all accepted paths are removed later in a
                // single RemoveAsync call.
                if (confirmation.Confirm(Text("LeftoverTitle"), string.Format(Text("LeftoverConfirm"), candidate.Path, FormatBytes(candidate.Bytes))))
                {
                    moved.Add(candidate.Path);
                }
            }

            // When the user accepted nothing, no removal runs and no summary is shown.
            if (moved.Count == 0)
            {
                return;
            }

            var result = await leftovers.RemoveAsync(moved, cancellationToken);
            var message = string.Format(Text("LeftoverMoved"), result.Removed);
            if (result.Skipped > 0)
            {
                // For example, Removed = 2 and Skipped = 1 produce the moved text followed by the
                // skipped text.
                message += " " + string.Format(Text("LeftoverSkipped"), result.Skipped);
            }

            // Success is shown only when nothing was skipped; otherwise the level is Information.
            appNotifications.Publish(Text("LeftoverTitle"), message, result.Skipped == 0 ? NotificationLevel.Success : NotificationLevel.Information);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other failure becomes a generic warning, so the uninstall result is still
            // returned to the caller.
            appNotifications.Publish(Text("LeftoverTitle"), Text("ActionFailed"), NotificationLevel.Warning);
        }
    }

    /// <summary>
    /// Joins the publisher, version and size with " · ". When all three are blank, the id is shown
    /// instead, wrapped in the WinGet format in catalog mode.
    /// </summary>
    private string FormatApplicationDetail(ApplicationPackage item)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.Publisher))
        {
            parts.Add(item.Publisher);
        }

        if (!string.IsNullOrWhiteSpace(item.Version))
        {
            parts.Add(item.Version);
        }

        // The pattern excludes both null and zero sizes.
        if (item.EstimatedSizeBytes is > 0)
        {
            parts.Add(FormatBytes(item.EstimatedSizeBytes.Value));
        }

        if (parts.Count == 0)
        {
            parts.Add(IsCatalogMode ? string.Format(Text("WinGetPackageFormat"), item.Id) : item.Id);
        }

        return string.Join(" · ", parts);
    }

    private static string FormatStoreDetail(StoreApplicationPackage item)
    {
        // A zero size becomes an empty string, which the blank-part filter below then drops along
        // with other empty fields.
        var parts = new[] { item.Publisher, item.Version, item.EstimatedSizeBytes > 0 ? FormatBytes(item.EstimatedSizeBytes) : string.Empty, item.FamilyName };

        return string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Launches IconPath as the executable; CanOpen has already required it to be an absolute .exe
    /// path.
    /// </summary>
    private Task OpenApplicationAsync(ModuleItemViewModel? item) =>
        item is null ? Task.CompletedTask : ExecuteAuxiliaryActionAsync(token => applicationControls.LaunchAsync(item.IconPath, token), "ApplicationOpened");

    /// <summary>
    /// Passes both paths, because CanOpenLocation accepts a row when either one is absolute.
    /// </summary>
    private Task OpenApplicationLocationAsync(ModuleItemViewModel? item) =>
        item is null ? Task.CompletedTask : ExecuteAuxiliaryActionAsync(token => applicationControls.OpenLocationAsync(item.LocationPath, item.IconPath, token), "ApplicationLocationOpened");

    private static bool IsExecutablePath(string path) =>
        IsAbsolutePath(path) && string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fully qualified means a drive with a root or a UNC path, so "C:app" or a relative path
    /// returns false. Path errors are treated as not absolute instead of being thrown.
    /// </summary>
    private static bool IsAbsolutePath(string path)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Placeholder used by the shorter constructors: it reports no store packages and refuses
    /// uninstalls with "not-available".
    /// </summary>
    private sealed class EmptyStoreApplicationService : IStoreApplicationService
    {
        public Task<IReadOnlyList<StoreApplicationPackage>> GetInstalledAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<StoreApplicationPackage>>([]);

        public Task<ServiceActionResult> UninstallAsync(string fullPackageName, CancellationToken cancellationToken) => Task.FromResult(new ServiceActionResult(false, "not-available", false));
    }

    /// <summary>
    /// Placeholder whose launch and open-location calls both return an unaccepted "not-available"
    /// result.
    /// </summary>
    private sealed class EmptyApplicationControlService : IApplicationControlService
    {
        public Task<ServiceActionResult> LaunchAsync(string executablePath, CancellationToken cancellationToken) => Task.FromResult(new ServiceActionResult(false, "not-available", false));

        public Task<ServiceActionResult> OpenLocationAsync(string installLocation, string executablePath, CancellationToken cancellationToken) => Task.FromResult(new ServiceActionResult(false, "not-available", false));
    }
}
