/*
 * Loads the samples recorded in the last RangeHours from the health store, off the UI thread. It
 * reduces each of the three series to at most 120 averaged points and publishes them with their
 * overall averages. SelectRangeCommand sets RangeHours and starts a fresh load, and Refresh does
 * not wait for the load to finish.
 */
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App.ViewModels;

/// <summary>CPU, memory and system-drive use over a chosen range (hours), from the recorded health history.</summary>
public sealed class HealthHistoryViewModel : ObservableObject
{
    private const int MaximumPoints = 120;
    private readonly HealthHistoryStore store;
    private int rangeHours = 24;
    private IReadOnlyList<double> cpuValues = [];
    private IReadOnlyList<double> memoryValues = [];
    private IReadOnlyList<double> diskValues = [];

    public HealthHistoryViewModel(HealthHistoryStore store)
    {
        this.store = store;
        SelectRangeCommand = new RelayCommand(parameter =>
        {
            // A parameter that is not a positive whole number leaves the range and the charts as
            // they are.
            if (int.TryParse(parameter?.ToString(), out var hours) && hours > 0)
            {
                RangeHours = hours;
                Refresh();
            }
        });
    }

    /// <summary>Takes the range in hours, e.g. 1, 24 or 168.</summary>
    public RelayCommand SelectRangeCommand { get; }
    public int RangeHours { get => rangeHours; private set => SetProperty(ref rangeHours, value); }
    public IReadOnlyList<double> CpuValues { get => cpuValues; private set => SetProperty(ref cpuValues, value); }
    public IReadOnlyList<double> MemoryValues { get => memoryValues; private set => SetProperty(ref memoryValues, value); }
    public IReadOnlyList<double> DiskValues { get => diskValues; private set => SetProperty(ref diskValues, value); }
    public bool HasSamples => CpuValues.Count > 0;
    public string CpuAverageText => Average(CpuValues);
    public string MemoryAverageText => Average(MemoryValues);
    public string DiskAverageText => Average(DiskValues);

    public void Refresh() => _ = RefreshAsync();

    private async Task RefreshAsync()
    {
        var hours = RangeHours;
        var since = DateTimeOffset.UtcNow.AddHours(-hours);
        var samples = await Task.Run(() => store.ReadSince(since));
        if (hours != RangeHours) return; // a newer range was chosen while this one was read
        CpuValues = Reduce(samples, sample => sample.Cpu);
        MemoryValues = Reduce(samples, sample => sample.Memory);
        DiskValues = Reduce(samples, sample => sample.Disk);
        // HasSamples and the averages are computed from the lists, so their changes are raised by
        // hand after all three lists are set.
        OnPropertyChanged(nameof(HasSamples));
        OnPropertyChanged(nameof(CpuAverageText));
        OnPropertyChanged(nameof(MemoryAverageText));
        OnPropertyChanged(nameof(DiskAverageText));
    }

    // A week holds thousands of samples: each point is the average of an equal run of them.
    private static IReadOnlyList<double> Reduce(IReadOnlyList<HealthSample> samples, Func<HealthSample, double> value)
    {
        // The run size rounds up. 1000 samples give size 9 and 112 points, and 50 samples give
        // size 1 and 50 points. Empty input gives size 1 and no points.
        var size = Math.Max(1, (int)Math.Ceiling(samples.Count / (double)MaximumPoints));
        return samples.Chunk(size).Select(run => run.Average(value)).ToArray();
    }

    /// <summary>
    /// This averages the reduced points, not the raw samples, so a shorter last run weighs as much
    /// as a full one. With no data it shows a dash.
    /// </summary>
    private static string Average(IReadOnlyList<double> values) => values.Count == 0 ? "—" : $"{values.Average():0}%";
}
