/*
 * Drives the sensors page. It streams readings from the sensor service into a bound item list,
 * summary cards and a filtered, grouped view, and lets the user pick sensors for the taskbar
 * widget. Monitoring starts once, on first activation, and runs until Dispose cancels lifetime.
 * Each batch is applied on the WPF dispatcher and reuses item view models by id, so selection and
 * list position survive updates. Selection changes and the widget toggle write through
 * SettingsUpdateService, and AppState's SettingsChanged event brings the toggle and selection
 * count back in line.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Zenrevio.App.Services;
using Zenrevio.Application.Contracts;
using Zenrevio.Application.Localization;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.App.ViewModels;

/// <summary>Donanım sensörlerini seçime hazır listeler olarak canlı izler.</summary>
public sealed class SensorsPageViewModel : PageViewModel, IDisposable
{
    private readonly IHardwareSensorService sensorService;
    private readonly SettingsUpdateService settingsUpdate;
    private readonly AppState state;
    private readonly TaskbarSensorWidgetService widget;
    private readonly NotificationCenter notifications;
    /// <summary>
    /// Token for the monitoring stream. It is cancelled and disposed in Dispose.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Ensures ActivateAsync starts the monitoring loop only once.
    /// </summary>
    private bool started;
    /// <summary>
    /// Mirror of the saved setting. Rollback and sync code writes this field directly rather than
    /// the property, so they do not start another settings write.
    /// </summary>
    private bool isTaskbarEnabled;
    private string statusText;
    private bool showPawnIOHint;
    public ObservableCollection<SensorItemViewModel> Items { get; } = [];
    public ObservableCollection<SensorSummaryCard> SummaryCards { get; } = [];
    public RelayCommand OpenPawnIOCommand { get; } = new(_ =>
    {
        // A launch failure is swallowed, so the command simply does nothing visible.
        try
        {
            Process.Start(new ProcessStartInfo("https://pawnio.eu") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Tarayıcı açılamazsa sessizce geçilir.
        }
    });

    public SensorsPageViewModel(
        LocalizationService localization,
        IHardwareSensorService sensorService,
        SettingsUpdateService settingsUpdate,
        AppState state,
        TaskbarSensorWidgetService widget,
        NotificationCenter notifications,
        HealthHistoryViewModel? history = null)
        : base(localization, "NavSensors")
    {
        History = history;
        this.sensorService = sensorService;
        this.settingsUpdate = settingsUpdate;
        this.state = state;
        this.widget = widget;
        this.notifications = notifications;
        isTaskbarEnabled = state.Settings.TaskbarSensorEnabled;
        statusText = localization["SensorWaiting"];
        // The default view is shared by every binding to Items. The filter reads SearchText,
        // HideZeroReadings and ImportantOnly only when the view is refreshed, which is why their
        // setters and each batch call Refresh.
        VisibleItems = CollectionViewSource.GetDefaultView(Items);
        VisibleItems.Filter = item => item is SensorItemViewModel sensor
            && SensorSearch.Matches(sensor.Reading, SearchText, HideZeroReadings,
                sensor.IsSelected, ImportantOnly);
        VisibleItems.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SensorItemViewModel.HardwareName)));
        // Removed again in Dispose, so AppState does not keep this view model alive.
        state.SettingsChanged += State_SettingsChanged;
    }
    public HealthHistoryViewModel? History { get; }
    public bool ShowPawnIOHint
    {
        get => showPawnIOHint;
        private set => SetProperty(ref showPawnIOHint, value);
    }
    public ICollectionView VisibleItems { get; }
    /// <summary>
    /// Both filters start on, so the page opens with zero readings hidden and only important
    /// sensors shown.
    /// </summary>
    private bool hideZeroReadings = true;
    private bool importantOnly = true;
    private string searchText = string.Empty;

    public bool HideZeroReadings
    {
        get => hideZeroReadings;
        set
        {
            // Refresh runs only when SetProperty reports a real change.
            if (SetProperty(ref hideZeroReadings, value))
            {
                VisibleItems.Refresh();
            }
        }
    }

    public bool ImportantOnly
    {
        get => importantOnly;
        set
        {
            if (SetProperty(ref importantOnly, value))
            {
                VisibleItems.Refresh();
            }
        }
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            if (SetProperty(ref searchText, value))
            {
                VisibleItems.Refresh();
            }
        }
    }
    public string Description => Localization["SensorsDescription"];
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    /// <summary>
    /// Computed from settings on every read, so code that changes the selection raises
    /// PropertyChanged for it by hand.
    /// </summary>
    public string SelectionSummary =>
        string.Format(CultureInfo.CurrentCulture, Localization["SensorSelectionFormat"],
            state.Settings.TaskbarSensorIds.Length, TaskbarSensorSelection.MaximumCount);

    public bool IsTaskbarEnabled
    {
        get => isTaskbarEnabled;
        set
        {
            // No settings write happens when the value is unchanged.
            if (!SetProperty(ref isTaskbarEnabled, value))
            {
                return;
            }

            // Not awaited. If the widget cannot be enabled, UpdateWidgetAsync later flips this
            // property back.
            _ = UpdateWidgetAsync(value);
        }
    }

    public override Task ActivateAsync()
    {
        // History is refreshed on every activation, while monitoring starts only on the first.
        History?.Refresh();

        if (!started)
        {
            started = true;
            // Runs in the background so activation returns at once, and the loop handles its own
            // exceptions.
            _ = MonitorAsync();
        }

        return Task.CompletedTask;
    }

    private async Task MonitorAsync()
    {
        try
        {
            await foreach (IReadOnlyList<HardwareSensorReading> readings
                           in sensorService.MonitorAsync(lifetime.Token))
            {
                // Snapshot of the selected ids for this batch, compared case-insensitively like
                // every other id comparison here.
                HashSet<string> selected = state.Settings.TaskbarSensorIds
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Collection changes must run on the UI thread. Awaiting the call means the next
                // batch is not taken until this one is applied.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Duplicate ids, compared case-insensitively, keep their first reading.
                    // Sorting by hardware and then name gives a stable order to align Items
                    // against.
                    HardwareSensorReading[] ordered = readings
                        .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.First())
                        .OrderBy(item => item.HardwareName)
                        .ThenBy(item => item.Name)
                        .ToArray();

                    // Ids in Items stay unique because Items only ever holds entries from
                    // deduplicated batches, and ToDictionary needs that.
                    Dictionary<string, SensorItemViewModel> existing =
                        Items.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
                    for (int index = 0; index < ordered.Length; index++)
                    {
                        HardwareSensorReading reading = ordered[index];
                        // A new item starts with the saved selection and the selection callback.
                        // An existing item is updated in place and its check state is reset from
                        // settings.
                        if (!existing.TryGetValue(reading.Id, out SensorItemViewModel? item))
                        {
                            item = new SensorItemViewModel(
                                reading,
                                selected.Contains(reading.Id),
                                ChangeSelectionAsync);
                        }
                        else
                        {
                            item.UpdateReading(reading);
                            item.RestoreSelection(selected.Contains(reading.Id));
                        }

                        // After this step, positions 0 to index hold the batch in order. For
                        // example, Items [A,B,C] with batch [B,D] becomes [B,A,C], then [B,D,A,C].
                        int currentIndex = Items.IndexOf(item);
                        if (currentIndex < 0)
                        {
                            Items.Insert(index, item);
                        }
                        else if (currentIndex != index)
                        {
                            Items.Move(currentIndex, index);
                        }
                    }

                    // Leftover items past the batch length belong to sensors that are gone. In the
                    // example, [B,D,A,C] is trimmed to [B,D].
                    while (Items.Count > ordered.Length)
                    {
                        Items.RemoveAt(Items.Count - 1);
                    }

                    // Keys starting with "Summary" are line labels from page localization. Any
                    // other key is a hardware name resolved through SensorText.
                    IReadOnlyList<SensorSummaryCard> cards = SensorSummary.Build(
                        ordered,
                        key => key.StartsWith("Summary", StringComparison.Ordinal)
                            ? Localization[key] : SensorText.Get(key));
                    // Cards are rebuilt from scratch on each batch, unlike Items.
                    SummaryCards.Clear();
                    foreach (SensorSummaryCard card in cards)
                    {
                        SummaryCards.Add(card);
                    }

                    // The hint is shown outside the store edition when some reading came from the
                    // "LibreHardwareMonitor" source and no available "cpu.temp" reading exists.
                    ShowPawnIOHint = !DistributionPolicy.IsStoreEdition
                        && ordered.Any(item => item.Source == "LibreHardwareMonitor")
                        && !ordered.Any(item => item.Id == "cpu.temp" && item.IsAvailable);
                    VisibleItems.Refresh();
                    StatusText = string.Format(Localization["SensorUpdatedFormat"],
                        DateTime.Now.ToLongTimeString());
                    // Raised on every batch so the count follows selection changes made elsewhere.
                    OnPropertyChanged(nameof(SelectionSummary));
                });
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Kapanış durdurmayı bekler.
        }
        catch (Exception)
        {
            // Any other failure ends monitoring. Because started stays true, later activations do
            // not start the loop again.
            StatusText = Localization["SensorReadFailed"];
        }
    }

    /// <summary>
    /// The item's id is removed first and then re-added if selected, so the limit counts only the
    /// other ids. When they already reach MaximumCount, the check is reverted, a warning is
    /// published and nothing is saved.
    /// </summary>
    private async Task ChangeSelectionAsync(SensorItemViewModel item, bool selected)
    {
        List<string> ids = state.Settings.TaskbarSensorIds.ToList();
        ids.RemoveAll(id => id.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
        if (selected)
        {
            if (ids.Count >= TaskbarSensorSelection.MaximumCount)
            {
                item.RestoreSelection(false);
                notifications.Publish(Title, Localization["SensorSelectionLimit"],
                    NotificationLevel.Warning);
                return;
            }

            ids.Add(item.Id);
        }

        // CancellationToken.None keeps the save from being cut short by page shutdown.
        await settingsUpdate.UpdateAsync(
            settings => settings with
            {
                TaskbarSensorIds = TaskbarSensorSelection.Normalize(ids),
            },
            CancellationToken.None);
        // Refreshed after the save because the filter takes each item's selection state into
        // account.
        VisibleItems.Refresh();
        OnPropertyChanged(nameof(SelectionSummary));
    }

    /// <summary>
    /// Saves the new value first and then switches the widget. If SetEnabled returns false, the
    /// field is reset directly, the UI is notified, the old value is saved back and a warning is
    /// published.
    /// </summary>
    private async Task UpdateWidgetAsync(bool enabled)
    {
        await settingsUpdate.UpdateAsync(settings => settings with { TaskbarSensorEnabled = enabled },
            CancellationToken.None);
        if (!widget.SetEnabled(enabled))
        {
            isTaskbarEnabled = !enabled;
            OnPropertyChanged(nameof(IsTaskbarEnabled));
            await settingsUpdate.UpdateAsync(
                settings => settings with { TaskbarSensorEnabled = !enabled },
                CancellationToken.None);
            notifications.Publish(Title, Localization["SensorWidgetUnavailable"],
                NotificationLevel.Warning);
        }
    }
    /// <summary>
    /// May be raised on any thread. Synchronize writes the field directly, so it never triggers
    /// another settings write.
    /// </summary>
    private void State_SettingsChanged(object? sender, EventArgs e)
    {
        void Synchronize()
        {
            bool enabled = state.Settings.TaskbarSensorEnabled;
            if (isTaskbarEnabled != enabled)
            {
                isTaskbarEnabled = enabled;
                OnPropertyChanged(nameof(IsTaskbarEnabled));
            }
            OnPropertyChanged(nameof(SelectionSummary));
        }

        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Nothing is updated when no application exists or the dispatcher is shutting down.
        // Otherwise the work runs inline on the UI thread or is queued to it.
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            Synchronize();
            return;
        }

        dispatcher.BeginInvoke(new Action(Synchronize));
    }

    public void Dispose()
    {
        state.SettingsChanged -= State_SettingsChanged;
        // Cancelling first ends the monitoring loop through its cancellation filter. Cancel must
        // come before Dispose, because a disposed token source cannot be cancelled.
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
