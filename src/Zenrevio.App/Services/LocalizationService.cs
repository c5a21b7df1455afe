using System.ComponentModel;
using System.Globalization;
using Zenrevio.App.Resources;

namespace Zenrevio.App.Services;

/// <summary>The "Loc" resource: strings of the current language by key; a missing key shows the key.</summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public event PropertyChangedEventHandler? PropertyChanged;

    public CultureInfo Culture { get; private set; } = English;

    /// <summary>
    /// Only a "tr" language reads the Turkish table and every other language falls back to English.
    /// A key absent from the table comes back as the key itself.
    /// </summary>
    public string this[string key] =>
        (IsTurkish(Culture) ? Strings.Turkish : Strings.English).GetString(key, CultureInfo.InvariantCulture) ?? key;

    public static CultureInfo ResolveDefaultCulture(CultureInfo culture) => IsTurkish(culture) ? Turkish : English;

    public void ChangeCulture(CultureInfo culture)
    {
        Culture = culture;
        // Setting both values makes this thread and threads started later format with the new
        // culture.
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // An empty name refreshes every binding, the indexer included.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private static bool IsTurkish(CultureInfo culture) => culture.TwoLetterISOLanguageName == "tr";
}
