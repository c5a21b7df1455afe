/*
 * Returns sensor text from the Turkish resources when the current UI language is "tr", otherwise
 * from the English ones.
 */
using System.Globalization;
using System.Resources;

namespace Zenrevio.Application.Localization;

public static class SensorText
{
    private static readonly ResourceManager English = new("Zenrevio.Application.Resources.Strings.en-US", typeof(SensorText).Assembly);
    private static readonly ResourceManager Turkish = new("Zenrevio.Application.Resources.Strings.tr-TR", typeof(SensorText).Assembly);

    public static string Get(string key)
    {
        var resources = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? Turkish : English;
        // InvariantCulture reads each manager's neutral resources; a missing key returns the key
        // itself, never null.
        return resources.GetString(key, CultureInfo.InvariantCulture) ?? key;
    }
}
