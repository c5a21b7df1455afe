/*
 * Decides whether the app should relaunch itself elevated and which arguments that relaunch keeps.
 * Elevation requires the feature enabled, a non-Store build, no current administrator rights, and
 * only --background or --show arguments.
 */
namespace Zenrevio.App.Services;

public static class AdminLaunchPolicy
{
    public static bool ShouldElevate(
        bool enabled,
        bool isStoreEdition,
        bool isAdministrator,
        IReadOnlyCollection<string> arguments)
    {
        // All is true on an empty collection, so a start with no arguments can be elevated.
        return enabled && !isStoreEdition && !isAdministrator
               && arguments.All(argument => argument is "--background" or "--show");
    }

    public static string[] RelaunchArguments(IReadOnlyCollection<string> arguments)
    {
        // Only --background is carried over; --show and any other argument are dropped.
        return arguments.Contains("--background", StringComparer.Ordinal)
            ? ["--background"] : [];
    }
}
