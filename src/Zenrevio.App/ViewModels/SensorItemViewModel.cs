/*
 * Wraps one sensor reading for display and keeps a running minimum, maximum and average over the
 * readings it receives. The constructor and UpdateReading both pass readings through RecordSample,
 * which counts only available readings newer than the last one it counted. UpdateReading then
 * re-announces every derived text property. Selection changes made through IsSelected go to the
 * supplied callback, while RestoreSelection updates the same flag without calling it.
 */
using Zenrevio.Domain.Models;

namespace Zenrevio.App.ViewModels;

/// <summary>
/// UI projection that follows identical sensor identities across polls.
/// </summary>
public sealed class SensorItemViewModel : ObservableObject
{
    private readonly Func<SensorItemViewModel, bool, Task> selectionChanged;
    private bool isSelected;
    private bool wasStale;
    private double? minimum;
    private double? maximum;
    private double total;
    private int sampleCount;
    /// <summary>
    /// Timestamp of the last counted sample; repeated polls that return the same timestamp are not
    /// counted twice.
    /// </summary>
    private DateTimeOffset lastSampleTime;
    public SensorItemViewModel(HardwareSensorReading reading, bool selected, Func<SensorItemViewModel, bool, Task> selectionChanged)
    {
        Reading = reading;
        wasStale = reading.IsStale;
        isSelected = selected;
        this.selectionChanged = selectionChanged;
        RecordSample(reading);
    }
    public HardwareSensorReading Reading { get; private set; }
    public string Id => Reading.Id;
    public string HardwareName => Zenrevio.Application.Localization.SensorText.Get(Reading.HardwareName);
    public string Name => Zenrevio.Application.Localization.SensorText.Get(Reading.Name);
    public bool IsAvailable => Reading.IsAvailable;
    /// <summary>
    /// Staleness wins over availability; transfer rates are scaled by FormatRate, and other kinds
    /// show up to one decimal with the localized unit, so 42.37 reads "42.4" and 40 reads "40".
    /// </summary>
    public string ValueText => Reading.IsStale
        ? Zenrevio.Application.Localization.SensorText.Get("SensorStale")
        : Reading.IsAvailable
            ? Reading.Kind == HardwareSensorKind.TransferRate
                ? FormatRate(Reading.Value!.Value)
                : $"{Reading.Value:0.#} {Zenrevio.Application.Localization.SensorText.Get(Reading.Unit)}"
            : Zenrevio.Application.Localization.SensorText.Get("SensorUnavailable");
    public string MinimumText => minimum is null ? "—" : FormatValue(minimum.Value);
    public string MaximumText => maximum is null ? "—" : FormatValue(maximum.Value);
    /// <summary>
    /// With zero counted samples, such as when every reading was unavailable, it shows a dash
    /// instead of dividing by zero.
    /// </summary>
    public string AverageText => sampleCount == 0 ? "—" : FormatValue(total / sampleCount);
    public string SourceText => Reading.Source;
    public string SampleTimeText => $"{Reading.Timestamp.ToLocalTime():HH:mm:ss}";
    /// <summary>
    /// Unknown severity is the only case with a hollow glyph; the other cases differ only in
    /// StatusColor.
    /// </summary>
    public string StatusGlyph => Reading.Severity switch
    {
        SensorSeverity.Critical => "●",
        SensorSeverity.Warning => "●",
        SensorSeverity.Unknown => "○",
        _ => "●"
    };
    public string StatusColor => Reading.Severity switch
    {
        SensorSeverity.Critical => "#EF476F",
        SensorSeverity.Warning => "#FFB020",
        SensorSeverity.Unknown => "#7B8496",
        _ => "#2CC985"
    };
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (SetProperty(ref isSelected, value))
            {
                // The callback is not awaited; it runs only when SetProperty reports an actual
                // change.
                _ = selectionChanged(this, value);
            }
        }
    }
    /// <summary>Restores persisted filter state without re-triggering the ViewModel.</summary>
    public void RestoreSelection(bool value)
    {
        if (isSelected == value)
        {
            return;
        }
        isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }
    public void UpdateReading(HardwareSensorReading reading)
    {
        bool stale = reading.IsStale;
        // Returns early only when the reading compares equal and its staleness flag is unchanged;
        // any other change is recorded and re-announced.
        if (Reading == reading && wasStale == stale)
        {
            return;
        }
        Reading = reading;
        wasStale = stale;
        RecordSample(reading);
        OnPropertyChanged(nameof(HardwareName));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(ValueText));
        OnPropertyChanged(nameof(MinimumText));
        OnPropertyChanged(nameof(MaximumText));
        OnPropertyChanged(nameof(AverageText));
        OnPropertyChanged(nameof(SourceText));
        OnPropertyChanged(nameof(SampleTimeText));
        OnPropertyChanged(nameof(StatusGlyph));
        OnPropertyChanged(nameof(StatusColor));
    }

    private void RecordSample(HardwareSensorReading reading)
    {
        // Skips unavailable readings and any reading not newer than the last counted one, so
        // values 40, 50 and 60 at rising times give minimum 40, maximum 60 and average 50, and
        // polling the 60 sample again leaves them unchanged.
        if (!reading.IsAvailable || reading.Timestamp <= lastSampleTime)
        {
            return;
        }
        double value = reading.Value!.Value;
        minimum = minimum is null ? value : Math.Min(minimum.Value, value);
        maximum = maximum is null ? value : Math.Max(maximum.Value, value);
        total += value;
        sampleCount++;
        lastSampleTime = reading.Timestamp;
    }

    /// <summary>
    /// Minimum, maximum and average use the current reading's kind and unit, so a later reading of
    /// a different kind reformats all three.
    /// </summary>
    private string FormatValue(double value)
    {
        return Reading.Kind == HardwareSensorKind.TransferRate
            ? FormatRate(value)
            : $"{value:0.#} {Zenrevio.Application.Localization.SensorText.Get(Reading.Unit)}";
    }

    /// <summary>
    /// Uses binary thresholds: 1536 gives "1.5 K" and 2097152 gives "2.0 M", each followed by the
    /// localized bytes-per-second text; below 1024 it shows a whole number.
    /// </summary>
    private static string FormatRate(double bytes)
    {
        return bytes >= 1_048_576
            ? $"{bytes / 1_048_576:0.0} M{Zenrevio.Application.Localization.SensorText.Get("SensorBytesPerSecond")}"
            : bytes >= 1024
                ? $"{bytes / 1024:0.0} K{Zenrevio.Application.Localization.SensorText.Get("SensorBytesPerSecond")}"
                : $"{bytes:0} {Zenrevio.Application.Localization.SensorText.Get("SensorBytesPerSecond")}";
    }
}
