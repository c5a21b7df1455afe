using System.Resources;

namespace Zenrevio.App.Resources;

/// <summary>The App's string tables, embedded once per language.</summary>
public static class Strings
{
    /// <summary>
    /// The base name must match the embedded resource name. A mismatch only shows up at lookup, as
    /// MissingManifestResourceException.
    /// </summary>
    public static ResourceManager English { get; } = new("Zenrevio.App.Resources.Strings.en-US", typeof(Strings).Assembly);
    public static ResourceManager Turkish { get; } = new("Zenrevio.App.Resources.Strings.tr-TR", typeof(Strings).Assembly);
}
