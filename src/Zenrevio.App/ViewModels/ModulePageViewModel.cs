/*
 * Base view model for pages that list items and run actions on them. Derived pages supply the
 * items through LoadItemsAsync and the work through PerformActionAsync or
 * PerformGlobalActionAsync. This class loads the items into Items, picks the target item, reports
 * the outcome in StatusText and through the notification center, and reloads afterwards. The
 * IsBusy flag lets only one load or action run at a time and disables every command while one
 * runs. The hasLoaded flag controls when ActivateAsync and a language change trigger a reload.
 * Most virtual properties default to collapsed, empty or null, so a derived page shows only the
 * panels and buttons it overrides.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Zenrevio.App.Services;
using Zenrevio.App.ViewModels.Commands;
using Zenrevio.Domain.Policies;
using Zenrevio.Infrastructure.Windows.Services;
using Zenrevio.Domain.Models;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows;

namespace Zenrevio.App.ViewModels;

public abstract class ModulePageViewModel : PageViewModel
{
    /// <summary>
    /// Receives the success, warning and error messages, each published under the page Title.
    /// </summary>
    private readonly NotificationCenter notifications;
    private readonly string descriptionKey;
    private readonly string? actionKey;
    private readonly string? undoKey;
    /// <summary>
    /// When true, an action needs no target item and is sent to PerformGlobalActionAsync instead of
    /// PerformActionAsync.
    /// </summary>
    private readonly bool isGlobalAction;
    /// <summary>
    /// Only affects ActionVisibility, where it is combined with
    /// DistributionPolicy.AllowsAdministratorActions.
    /// </summary>
    private readonly bool requiresAdministrator;
    private string searchQuery = string.Empty;
    private ModuleItemViewModel? selectedItem;
    private bool isBusy;
    /// <summary>
    /// Set by ShowItems and cleared before each post-action reload. ActivateAsync and the
    /// localization handler read it to decide whether to load.
    /// </summary>
    private bool hasLoaded;
    private string statusText;

    protected ModulePageViewModel(
        LocalizationService localization,
        NotificationCenter notifications,
        string titleKey,
        string descriptionKey,
        string? actionKey = null,
        string? undoKey = null,
        bool isGlobalAction = false,
        bool requiresAdministrator = false)
        : base(localization, titleKey)
    {
        this.notifications = notifications;
        this.descriptionKey = descriptionKey;
        this.actionKey = actionKey;
        this.undoKey = undoKey;
        this.isGlobalAction = isGlobalAction;
        this.requiresAdministrator = requiresAdministrator;

        // ListCollectionView follows the ObservableCollection's change events, so the view stays
        // in sync as ShowItems clears and refills Items.
        ItemsView = new ListCollectionView(Items);

        // This first status lasts only until ShowItems replaces it with the item count. Pages
        // without a per-item action start with NotAnalyzed; the others start with
        // StatusChooseAction.
        statusText = actionKey is null || isGlobalAction ? localization["NotAnalyzed"] : localization["StatusChooseAction"];
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => !IsBusy);
        // Search runs the same reload as Refresh, and neither command passes SearchQuery along.
        SearchCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => !IsBusy);
        // The action is enabled when the page is not busy and has an action key, and one of three
        // holds: the page is global, the parameter is an item with CanAct, or there is no
        // parameter and the selected item has CanAct. A row button passes its own item, while a
        // toolbar button passes null and falls back to the selection. A non-null parameter that is
        // not an item disables non-global pages.
        ActionCommand = new AsyncRelayCommand(item => ExecuteActionAsync(item as ModuleItemViewModel), item => !IsBusy && actionKey is not null && (isGlobalAction || item is ModuleItemViewModel { CanAct: true } || (item is null && SelectedItem?.CanAct == true)));
        UndoCommand = new AsyncRelayCommand(item => ExecuteUndoAsync(item as ModuleItemViewModel), item => !IsBusy && undoKey is not null && (item is ModuleItemViewModel { CanUndo: true } || (item is null && SelectedItem?.CanUndo == true)));
        // The item's IsOn value is passed as the undo flag. An item whose IsOn is true runs the
        // undo path; one whose IsOn is false runs the action path.
        ToggleCommand = new AsyncRelayCommand(item => item is ModuleItemViewModel toggleItem ? ExecuteSelectedAsync(toggleItem.IsOn, toggleItem) : Task.CompletedTask, item => !IsBusy && item is ModuleItemViewModel { CanToggle: true });
        // On a language change, the localized labels are raised again. Items are rebuilt only if a
        // list was already shown. The reload task is discarded because RefreshAsync catches its
        // own exceptions.
        localization.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(RefreshLabel));
            OnPropertyChanged(nameof(ActionLabel));
            OnPropertyChanged(nameof(UndoLabel));
            if (hasLoaded) _ = RefreshAsync();
        };
    }

    public ObservableCollection<ModuleItemViewModel> Items { get; } = [];
    public ListCollectionView ItemsView { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public AsyncRelayCommand ActionCommand { get; }
    public AsyncRelayCommand UndoCommand { get; }
    public AsyncRelayCommand ToggleCommand { get; }
    public string Description => Localization[descriptionKey];
    public virtual string RefreshLabel => Localization["Refresh"];
    public virtual string ActionLabel => actionKey is null ? string.Empty : Localization[actionKey];
    public virtual string UndoLabel => undoKey is null ? string.Empty : Localization[undoKey];
    /// <summary>
    /// Hidden when the page has no action key, or when the action needs administrator rights and
    /// the distribution policy does not allow them.
    /// </summary>
    public virtual Visibility ActionVisibility => actionKey is not null && (!requiresAdministrator || DistributionPolicy.AllowsAdministratorActions) ? Visibility.Visible : Visibility.Collapsed;
    public virtual Visibility UndoVisibility => undoKey is not null ? Visibility.Visible : Visibility.Collapsed;
    public virtual Visibility ItemActionVisibility => ActionVisibility;
    public virtual Visibility ItemUndoVisibility => UndoVisibility;
    public virtual bool UseCompactItemLayout => false;
    public virtual bool UseDenseItemLayout => false;
    public virtual bool UseOptimizationItemLayout => false;
    /// <summary>
    /// Not tied to a field, so it must be raised by hand; the IsBusy setter and ShowItems do this.
    /// </summary>
    public Visibility EmptyVisibility => IsBusy || Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    public virtual Visibility SearchVisibility => Visibility.Collapsed;
    public virtual string SearchButtonLabel => Localization["SearchWinGet"];
    public virtual Visibility SearchButtonVisibility => Visibility.Visible;
    public virtual Visibility CategoryFilterVisibility => Visibility.Collapsed;
    public virtual IReadOnlyList<CategoryFilterOption> CategoryFilters => [];
    /// <summary>
    /// The base setter discards the value. Pages that show a category filter override both
    /// accessors.
    /// </summary>
    public virtual CategoryFilterOption? SelectedCategoryFilter { get => null; set { } }
    public virtual Visibility DriverFilterVisibility => Visibility.Collapsed;
    public virtual bool ShowMissingDriversOnly { get => false; set { } }
    public virtual Visibility SecondaryActionVisibility => Visibility.Collapsed;
    public virtual string SecondaryActionLabel => string.Empty;
    public virtual ICommand? SecondaryActionCommand => null;
    public virtual Visibility TertiaryActionVisibility => Visibility.Collapsed;
    public virtual string TertiaryActionLabel => string.Empty;
    public virtual ICommand? TertiaryActionCommand => null;
    public virtual Visibility QuaternaryActionVisibility => Visibility.Collapsed;
    public virtual string QuaternaryActionLabel => string.Empty;
    public virtual ICommand? QuaternaryActionCommand => null;
    public virtual Visibility QuinaryActionVisibility => Visibility.Collapsed;
    public virtual string QuinaryActionLabel => string.Empty;
    public virtual ICommand? QuinaryActionCommand => null;
    public virtual Visibility SenaryActionVisibility => Visibility.Collapsed;
    public virtual string SenaryActionLabel => string.Empty;
    public virtual ICommand? SenaryActionCommand => null;
    public virtual Visibility CatalogStatusVisibility => Visibility.Collapsed;
    public virtual string CatalogStatusText => string.Empty;
    public virtual Visibility DriverUpdateSummaryVisibility => Visibility.Collapsed;
    public virtual string DriverUpdateSummaryText => string.Empty;
    public virtual Visibility DriverLastResultVisibility => Visibility.Collapsed;
    public virtual string DriverLastResultText => string.Empty;
    public virtual Visibility FirmwarePanelVisibility => Visibility.Collapsed;
    public virtual Visibility FirmwareSupportActionVisibility => Visibility.Collapsed;
    public virtual string FirmwareSummaryText => string.Empty;
    public virtual string FirmwareWindowsUpdateText => string.Empty;
    public virtual ICommand? OpenFirmwareSupportCommand => null;
    public virtual Visibility ExtraItemActionVisibility => Visibility.Collapsed;
    public virtual string ExtraItemActionLabel => string.Empty;
    public virtual ICommand? ExtraItemActionCommand => null;
    public virtual Visibility MoreItemActionVisibility => Visibility.Collapsed;
    public virtual string MoreItemActionLabel => string.Empty;
    public virtual ICommand? MoreItemActionCommand => null;
    public virtual ICommand? OpenOfficialDriverSourceCommand => null;
    public virtual Visibility MemoryPanelVisibility => Visibility.Collapsed;
    public virtual IReadOnlyList<int> MemoryThresholdOptions => [];
    public virtual string MemoryUsedText => string.Empty;
    public virtual string MemoryAvailableText => string.Empty;
    public virtual string MemoryCachedText => string.Empty;
    public virtual string MemoryCompressedText => string.Empty;
    public virtual string MemoryLoadText => string.Empty;
    public virtual string MemoryResultText => string.Empty;
    /// <summary>
    /// As with the filter properties, the base setters discard the value and the getters return
    /// fixed defaults.
    /// </summary>
    public virtual bool IsMemoryAutoReliefEnabled { get => false; set { } }
    public virtual int MemoryAutoReliefThresholdPercent { get => 85; set { } }
    public virtual ICommand? RelieveMemoryCommand => null;

    public string SearchQuery
    {
        get => searchQuery;
        set
        {
            // SetProperty returns true only when the value actually changes, so assigning the same
            // query does not call OnSearchQueryChanged again.
            if (SetProperty(ref searchQuery, value))
            {
                OnSearchQueryChanged();
            }
        }
    }

    protected virtual void OnSearchQueryChanged()
    {
    }

    public ModuleItemViewModel? SelectedItem
    {
        get => selectedItem;
        set
        {
            // The selection is the fallback target for Action and Undo, so their CanExecute
            // results must be re-evaluated whenever it changes.
            if (SetProperty(ref selectedItem, value))
            {
                ActionCommand.NotifyCanExecuteChanged();
                UndoCommand.NotifyCanExecuteChanged();
                ToggleCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // Re-evaluates all five commands so that each one disables while an operation runs and
            // re-enables afterwards.
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
                SearchCommand.NotifyCanExecuteChanged();
                ActionCommand.NotifyCanExecuteChanged();
                UndoCommand.NotifyCanExecuteChanged();
                ToggleCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(EmptyVisibility));
            }
        }
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    /// <summary>
    /// Pages with a visible per-item action use the action-specific count text. Both formats
    /// receive Items.Count as their first argument.
    /// </summary>
    private string CountFormatKey =>
        actionKey is not null && !isGlobalAction && ItemActionVisibility == Visibility.Visible
            ? "ItemCountActionFormat"
            : "ItemCountFormat";

    public Task ExecuteActionAsync(ModuleItemViewModel? item = null) => ExecuteSelectedAsync(undo: false, item);
    public Task ExecuteUndoAsync(ModuleItemViewModel? item = null) => ExecuteSelectedAsync(undo: true, item);
    /// <summary>
    /// Lets derived pages trigger a reload. Like Refresh, it does nothing while another operation
    /// is busy.
    /// </summary>
    protected Task ReloadAsync() => RefreshAsync();

    /// <summary>
    /// Only the first activation loads items. Later activations keep the current list until a
    /// refresh, action or language change reloads it.
    /// </summary>
    public override async Task ActivateAsync()
    {
        if (!hasLoaded)
        {
            await RefreshAsync();
        }
    }

    protected abstract Task<IReadOnlyList<ModuleItemViewModel>> LoadItemsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// By default the result is not accepted and carries the status "action-not-supported", so the
    /// failure branch of ExecuteSelectedAsync reports FailureMessage.
    /// </summary>
    protected virtual Task<ServiceActionResult> PerformActionAsync(ModuleItemViewModel item, bool undo, CancellationToken cancellationToken) =>
        Task.FromResult(new ServiceActionResult(false, "action-not-supported", false, 0, 0));

    protected virtual Task<ServiceActionResult> PerformGlobalActionAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new ServiceActionResult(false, "action-not-supported", false, 0, 0));

    protected virtual string CompletionMessage(ServiceActionResult result) => Text("ActionCompleted");
    protected virtual string FailureMessage(ServiceActionResult result) => Text("ActionFailed");
    /// <summary>
    /// When true, the item list is reloaded after a failed action as well, and the failure text is
    /// then written back into StatusText.
    /// </summary>
    protected virtual bool RefreshAfterFailedAction => false;

    protected string Text(string key) => Localization[key];

    protected static string FormatBytes(long bytes) => WindowsSystemInformationService.FormatBytes(bytes);

    /// <summary>
    /// Runs a derived page's extra command under the same IsBusy guard, but does not reload the
    /// items afterwards. An accepted result shows the given key as both status and success
    /// notification. Any exception, cancellation included, is reported as ActionFailed.
    /// </summary>
    protected async Task ExecuteAuxiliaryActionAsync(Func<CancellationToken, Task<ServiceActionResult>> action, string successMessageKey)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusText = Localization["OperationRunning"];
        try
        {
            var result = await action(CancellationToken.None);
            if (result.Accepted)
            {
                StatusText = Localization[successMessageKey];
                notifications.Publish(Title, Localization[successMessageKey], NotificationLevel.Success);
                return;
            }

            var message = FailureMessage(result);
            StatusText = message;
            notifications.Publish(Title, message, NotificationLevel.Warning);
        }
        catch (Exception)
        {
            StatusText = Localization["ActionFailed"];
            notifications.Publish(Title, Localization["ActionFailed"], NotificationLevel.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// If loading throws, the current items are kept and only the status and an error notification
    /// change.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        StatusText = Localization["Loading"];
        try
        {
            ShowItems(await LoadItemsAsync(CancellationToken.None));
        }
        catch (Exception)
        {
            StatusText = Localization["AnalysisFailed"];
            notifications.Publish(Title, Localization["AnalysisFailed"], NotificationLevel.Error);
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(EmptyVisibility));
        }
    }

    private async Task ExecuteSelectedAsync(bool undo, ModuleItemViewModel? requestedItem)
    {
        // An item passed to the command takes precedence over the current selection.
        var target = requestedItem ?? SelectedItem;
        // A per-item action needs a target; a global action may run without one.
        if ((!isGlobalAction && target is null) || IsBusy) return;
        // Selecting the target keeps SelectedItem pointing at the item acted on until the reload
        // selects the first item.
        if (target is not null) SelectedItem = target;
        IsBusy = true;
        StatusText = Localization["OperationRunning"];
        try
        {
            var result = isGlobalAction
                ? await PerformGlobalActionAsync(CancellationToken.None)
                : await PerformActionAsync(target!, undo, CancellationToken.None);
            if (result.Accepted)
            {
                notifications.Publish(Title, CompletionMessage(result), NotificationLevel.Success);
                // The reload here skips RefreshAsync because IsBusy is still true and would block
                // it. A reload failure falls into the outer catch and is reported as ActionFailed.
                hasLoaded = false;
                await RefreshAsyncAfterAction();
            }
            else
            {
                // A cancelled operation only changes the status: no notification is published and
                // no reload happens.
                if (result.StatusCode == "cancelled")
                {
                    StatusText = Localization["OperationCancelled"];
                    return;
                }

                if (result.StatusCode == "cleanup-partial")
                {
                    // For example, 5 succeeded and 2 failed fill the first and second placeholders
                    // of CleanupPartialFormat. The later reload then replaces the status with the
                    // item count.
                    var cleanupMessage = string.Format(Localization["CleanupPartialFormat"], result.SucceededCount, result.FailedCount);
                    notifications.Publish(Title, cleanupMessage, NotificationLevel.Warning);
                    hasLoaded = false;
                    await RefreshAsyncAfterAction();
                    return;
                }

                if (result.StatusCode == "driver-updates-partial")
                {
                    // RequiresRestart selects the variant of the message that mentions a restart.
                    var driverMessage = Localization[result.RequiresRestart ? "DriverUpdatesPartialRestart" : "DriverUpdatesPartial"];
                    notifications.Publish(Title, driverMessage, NotificationLevel.Warning);
                    hasLoaded = false;
                    await RefreshAsyncAfterAction();
                    return;
                }

                var message = FailureMessage(result);
                StatusText = message;
                notifications.Publish(Title, message, NotificationLevel.Warning);
                if (RefreshAfterFailedAction)
                {
                    try
                    {
                        // Any error from this reload other than cancellation becomes a warning. A
                        // cancellation reaches the outer catch and shows OperationCancelled.
                        await RefreshAsyncAfterAction();
                    }
                    catch (Exception refreshException) when (refreshException is not OperationCanceledException)
                    {
                        notifications.Publish(Title, Localization["AnalysisFailed"], NotificationLevel.Warning);
                    }
                    // Restores the failure text, because ShowItems has just overwritten StatusText
                    // with the item count.
                    StatusText = message;
                }
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = Localization["OperationCancelled"];
        }
        catch (Exception)
        {
            StatusText = Localization["ActionFailed"];
            notifications.Publish(Title, Localization["ActionFailed"], NotificationLevel.Error);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Has no busy guard and no error handling. The caller already holds IsBusy and handles any
    /// exception.
    /// </summary>
    private async Task RefreshAsyncAfterAction()
    {
        ShowItems(await LoadItemsAsync(CancellationToken.None));
    }

    /// <summary>
    /// Refills the existing collection instead of replacing it, so the ItemsView bound to it keeps
    /// working. The first item is selected, or null when the list is empty. With 3 items, for
    /// example, the status becomes the count format filled with 3.
    /// </summary>
    protected void ShowItems(IReadOnlyList<ModuleItemViewModel> items)
    {
        Items.Clear();
        foreach (var item in items) Items.Add(item);
        SelectedItem = Items.FirstOrDefault();
        hasLoaded = true;
        StatusText = string.Format(Localization[CountFormatKey], Items.Count);
        OnPropertyChanged(nameof(EmptyVisibility));
    }
}

/// <summary>
/// Holds one category filter entry: the Id identifies the category and the Label is the text shown
/// for it.
/// </summary>
public sealed record CategoryFilterOption(string Id, string Label);
