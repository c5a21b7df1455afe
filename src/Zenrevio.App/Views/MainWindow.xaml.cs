/*
 * Code-behind of the main window, bound to the shell view model. When the command palette opens,
 * it moves keyboard focus into the palette's query box. It turns arrow keys, Enter, Escape and
 * clicks in the palette into view-model calls. The taskbar icon service is applied here and
 * disposed when the window closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Zenrevio.App.Services;
using Zenrevio.App.ViewModels;

namespace Zenrevio.App.Views;

public partial class MainWindow : Window
{
    private readonly ShellViewModel viewModel;
    private readonly TaskbarWindowIconService iconService = new();

    public MainWindow(ShellViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        DataContext = viewModel;
        iconService.Apply(this);
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Closed += (_, _) => iconService.Dispose();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.IsCommandCenterOpen) && viewModel.IsCommandCenterOpen)
        {
            // Focus is queued at Input priority rather than set at once, so it runs after the
            // change notification has been handled.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => Keyboard.Focus(PaletteQuery)));
        }
    }

    private void OnPalettePreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                viewModel.MoveCommandSelection(-1);
                break;
            case Key.Down:
                viewModel.MoveCommandSelection(1);
                break;
            case Key.Enter:
                viewModel.ExecuteCommandResultCommand.Execute(null);
                break;
            case Key.Escape:
                viewModel.CloseCommandCenterCommand.Execute(null);
                break;
            // Other keys return unhandled so they reach the query box as typing.
            default:
                return;
        }

        if (viewModel.SelectedCommandResult is not null)
        {
            PaletteResults.ScrollIntoView(viewModel.SelectedCommandResult);
        }

        e.Handled = true;
    }

    private void OnPaletteResultClick(object sender, MouseButtonEventArgs e)
    {
        // The clicked element is mapped to its ListBoxItem, and clicks outside an item do nothing.
        if (ItemsControl.ContainerFromElement(PaletteResults, (DependencyObject)e.OriginalSource) is ListBoxItem item)
        {
            viewModel.ExecuteCommandResultCommand.Execute(item.DataContext);
        }
    }

    private void OnPaletteBackdropMouseDown(object sender, MouseButtonEventArgs e)
        => viewModel.CloseCommandCenterCommand.Execute(null);

    /// <summary>
    /// Marks the click handled so that a bubbling MouseDown stops at the panel.
    /// </summary>
    private void OnPalettePanelMouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
