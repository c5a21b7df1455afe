/*
 * A synchronous ICommand around a delegate with no running guard. Without a canExecute predicate
 * it is always enabled.
 */
using System.Windows.Input;

namespace Zenrevio.App.ViewModels.Commands;

/// <summary>Command over a delegate; can-execute is asked again on every WPF requery and on NotifyCanExecuteChanged.</summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    private EventHandler? canExecuteChanged;

    public event EventHandler? CanExecuteChanged
    {
        add
        {
            canExecuteChanged += value;
            // Each handler also joins CommandManager.RequerySuggested so that WPF's input-driven
            // requeries reach it. Removing a handler unhooks it from both.
            CommandManager.RequerySuggested += value;
        }
        remove
        {
            canExecuteChanged -= value;
            CommandManager.RequerySuggested -= value;
        }
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);

    /// <summary>
    /// Raises the event only to handlers added here.
    /// </summary>
    public void NotifyCanExecuteChanged() => canExecuteChanged?.Invoke(this, EventArgs.Empty);
}
