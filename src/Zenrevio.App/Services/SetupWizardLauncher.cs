/*
 * Resolves the onboarding window from the service provider and shows it as a modal dialog owned by
 * the main window, when one exists.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Zenrevio.App.Views;

namespace Zenrevio.App.Services;

public sealed class SetupWizardLauncher(IServiceProvider services) : ISetupWizardLauncher
{
    public void Open()
    {
        var window = services.GetRequiredService<OnboardingWindow>();
        window.Owner = System.Windows.Application.Current?.MainWindow;
        window.ShowDialog();
    }
}
