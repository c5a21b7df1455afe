/*
 * Fixed per-user storage locations: a Zenrevio root under local application data holding Logs and
 * Catalog folders and JSON files for driver update history, settings and auto-profile state.
 */
namespace Zenrevio.App.Services;

public static class AppPaths
{
    /// <summary>
    /// Paths are computed once when the type is first used; nothing here creates them on disk.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zenrevio");

    public static string Logs { get; } = Path.Combine(Root, "Logs");
    public static string DriverCatalog { get; } = Path.Combine(Root, "Catalog");

    public static string DriverUpdateHistory { get; } = Path.Combine(Root, "driver-updates.json");
    public static string SettingsFile { get; } = Path.Combine(Root, "settings.json");
    public static string AutoProfileState { get; } = Path.Combine(Root, "auto-profile-state.json");
}
