/*
 * Backs the tools page: a searchable, sorted list of tool cards that launch Windows tools, plus
 * keep-awake, keep-display-on, always-on-top and clipboard-to-plain-text actions. Toggles copy
 * their starting state from the services and change local state only after the service call
 * succeeds; a failure publishes an error notification and re-raises the property so the control
 * shows the old value again. Search filtering and counting go through one collection view over all
 * cards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Zenrevio.App.Services;

namespace Zenrevio.App.ViewModels;

public sealed class ToolsPageViewModel : PageViewModel
{
    private readonly IWindowsToolsService toolsService;
    private readonly IWindowProductivityService productivityService;
    private readonly NotificationCenter notifications;
    private bool isKeepAwakeEnabled;
    private bool isKeepDisplayOn;
    private bool isAlwaysOnTop;
    private string searchQuery = string.Empty;

    public ToolsPageViewModel(
        LocalizationService localization,
        IWindowsToolsService toolsService,
        IWindowProductivityService productivityService,
        NotificationCenter notifications)
        : base(localization, "NavTools")
    {
        this.toolsService = toolsService;
        this.productivityService = productivityService;
        this.notifications = notifications;
        // Initial values come from the services, so the page reflects state that was already set
        // before it opened.
        isKeepAwakeEnabled = toolsService.IsKeepAwakeEnabled;
        isKeepDisplayOn = toolsService.KeepDisplayOn;
        isAlwaysOnTop = productivityService.IsAlwaysOnTop;
        Tools = new ObservableCollection<ToolCardViewModel>(
            toolsService.Tools.Select(item => new ToolCardViewModel(item, localization)));
        // Filtering and sorting happen in the view; Tools itself always holds every card.
        VisibleTools = CollectionViewSource.GetDefaultView(Tools);
        VisibleTools.Filter = FilterTool;
        // Sorting uses localized category and then title, so the order follows the current
        // language.
        VisibleTools.SortDescriptions.Add(new SortDescription(nameof(ToolCardViewModel.Category), ListSortDirection.Ascending));
        VisibleTools.SortDescriptions.Add(new SortDescription(nameof(ToolCardViewModel.Title), ListSortDirection.Ascending));
        LaunchCommand = new RelayCommand(LaunchTool);
        CopyClipboardAsPlainTextCommand = new RelayCommand(_ => CopyClipboardAsPlainText());
        localization.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(SearchHint));
            OnPropertyChanged(nameof(ResultCountText));
            // Refreshing re-sorts and re-filters against the new localized text.
            VisibleTools.Refresh();
        };
    }

    public ObservableCollection<ToolCardViewModel> Tools { get; }
    public ICollectionView VisibleTools { get; }
    public RelayCommand LaunchCommand { get; }
    public RelayCommand CopyClipboardAsPlainTextCommand { get; }
    public string Description => Localization["ToolsDescription"];
    public string SearchHint => Localization["ToolsSearchHint"];
    /// <summary>
    /// Enumerates the view to count only cards that pass the current filter.
    /// </summary>
    public string ResultCountText => string.Format(Localization["ToolsCountFormat"], VisibleTools.Cast<object>().Count());

    public string SearchQuery
    {
        get => searchQuery;
        set
        {
            // Without the refresh the view would keep filtering by the previous query.
            if (SetProperty(ref searchQuery, value))
            {
                VisibleTools.Refresh();
                OnPropertyChanged(nameof(ResultCountText));
            }
        }
    }

    public bool IsKeepAwakeEnabled
    {
        get => isKeepAwakeEnabled;
        set
        {
            if (value == isKeepAwakeEnabled)
            {
                return;
            }
            // The current display setting is passed along so toggling keep-awake does not change
            // it on its own.
            if (!toolsService.SetKeepAwake(value, isKeepDisplayOn))
            {
                PublishFailure();
                // Re-raising with the field unchanged makes the bound control flip back to the
                // real state.
                OnPropertyChanged(nameof(IsKeepAwakeEnabled));
                return;
            }

            isKeepAwakeEnabled = value;
            // The display option only applies while keep-awake is on, so switching keep-awake off
            // also clears it.
            if (!value && isKeepDisplayOn)
            {
                isKeepDisplayOn = false;
                OnPropertyChanged(nameof(IsKeepDisplayOn));
            }
            OnPropertyChanged(nameof(IsKeepAwakeEnabled));
            notifications.Publish(Title, Localization[value ? "ToolsAwakeEnabled" : "ToolsAwakeDisabled"], NotificationLevel.Success);
        }
    }

    public bool IsKeepDisplayOn
    {
        get => isKeepDisplayOn;
        set
        {
            // Ignored while keep-awake is off.
            if (value == isKeepDisplayOn || !isKeepAwakeEnabled)
            {
                return;
            }
            // Keep-awake is passed as on here, since this setter only runs while it is on.
            if (!toolsService.SetKeepAwake(true, value))
            {
                PublishFailure();
                OnPropertyChanged(nameof(IsKeepDisplayOn));
                return;
            }
            isKeepDisplayOn = value;
            OnPropertyChanged(nameof(IsKeepDisplayOn));
        }
    }

    public bool IsAlwaysOnTop
    {
        get => isAlwaysOnTop;
        set
        {
            if (value == isAlwaysOnTop)
            {
                return;
            }
            if (!productivityService.SetAlwaysOnTop(value))
            {
                PublishFailure();
                OnPropertyChanged(nameof(IsAlwaysOnTop));
                return;
            }
            isAlwaysOnTop = value;
            OnPropertyChanged(nameof(IsAlwaysOnTop));
            notifications.Publish(Title, Localization[value ? "ToolsAlwaysOnTopEnabled" : "ToolsAlwaysOnTopDisabled"], NotificationLevel.Success);
        }
    }

    private bool FilterTool(object item)
    {
        // Non-card items and a blank or whitespace query pass the filter.
        if (item is not ToolCardViewModel tool || string.IsNullOrWhiteSpace(searchQuery))
        {
            return true;
        }

        // Culture-aware, case-insensitive substring match against the localized title, description
        // or category.
        return tool.Title.Contains(searchQuery, StringComparison.CurrentCultureIgnoreCase) ||
               tool.Description.Contains(searchQuery, StringComparison.CurrentCultureIgnoreCase) ||
               tool.Category.Contains(searchQuery, StringComparison.CurrentCultureIgnoreCase);
    }

    private void LaunchTool(object parameter)
    {
        if (parameter is not ToolCardViewModel tool)
        {
            return;
        }

        if (!toolsService.Launch(tool.Id))
        {
            PublishFailure();
        }
    }

    private void CopyClipboardAsPlainText()
    {
        // Not copying is reported as information rather than an error.
        bool copied = productivityService.CopyClipboardAsPlainText();
        notifications.Publish(
            Title,
            Localization[copied ? "ToolsClipboardPlainTextCompleted" : "ToolsClipboardPlainTextUnavailable"],
            copied ? NotificationLevel.Success : NotificationLevel.Information);
    }

    private void PublishFailure()
    {
        notifications.Publish(Title, Localization["ToolsActionFailed"], NotificationLevel.Error);
    }
}
