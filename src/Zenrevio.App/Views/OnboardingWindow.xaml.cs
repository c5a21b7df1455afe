/*
 * Shows the setup wizard: it starts the wizard's initialization once loaded, closes when the
 * wizard reports completion, and unhooks that handler on close.
 */
using System.Windows;
using Zenrevio.App.ViewModels;

namespace Zenrevio.App.Views;

public partial class OnboardingWindow : Window
{
    public OnboardingWindow(SetupWizardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.InitializeAsync();
        viewModel.Completed += OnCompleted;
        Closed += (_, _) => viewModel.Completed -= OnCompleted;
    }

    private void OnCompleted(object? sender, EventArgs e) => Close();
}
