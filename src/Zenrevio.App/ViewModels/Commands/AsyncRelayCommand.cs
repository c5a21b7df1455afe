/*
 * Wraps an async delegate as an ICommand that disables itself while its task runs. Listeners get
 * WPF's global requery as well as this command's own notice, which is raised when a run starts and
 * again when it ends, even if the task throws.
 */
using System.Windows.Input;

namespace Zenrevio.App.ViewModels.Commands;

/// <summary>Command over an asynchronous delegate; it cannot run again while a previous run is still going.</summary>
public sealed class AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    private EventHandler? canExecuteChanged;
    private bool isRunning;

    public event EventHandler? CanExecuteChanged
    {
        add
        {
            canExecuteChanged += value;
            CommandManager.RequerySuggested += value;
        }
        remove
        {
            canExecuteChanged -= value;
            CommandManager.RequerySuggested -= value;
        }
    }

    public bool CanExecute(object? parameter) => !isRunning && (canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// Execute returns at the first await. isRunning stays true until the delegate's task
    /// completes.
    /// </summary>
    public async void Execute(object? parameter)
    {
        isRunning = true;
        NotifyCanExecuteChanged();
        try
        {
            await execute(parameter);
        }
        finally
        {
            isRunning = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged() => canExecuteChanged?.Invoke(this, EventArgs.Empty);
}
