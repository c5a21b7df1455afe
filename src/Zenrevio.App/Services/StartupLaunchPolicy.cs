/*
 * Derives startup window behaviour from command-line flags. For example, no flags gives (true,
 * true, false), --show gives (true, true, true), and --background with or without --show gives all
 * false.
 */
namespace Zenrevio.App.Services;

public sealed record StartupLaunchPolicy(
    bool ShowMainWindow,
    bool ShowFirstRunWizard,
    bool ActivateExistingInstance)
{
    public static StartupLaunchPolicy FromArguments(IReadOnlyCollection<string> arguments)
    {
        var background = arguments.Contains("--background", StringComparer.Ordinal);
        var show = arguments.Contains("--show", StringComparer.Ordinal);
        return new StartupLaunchPolicy(
            !background,
            !background,
            !background && show);
    }
}
