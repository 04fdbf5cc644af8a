/*
 * Wraps an execute delegate and an optional predicate as a WPF ICommand. With no predicate the
 * command is always executable. CanExecuteChanged hands its subscribers to
 * CommandManager.RequerySuggested, so WPF decides when to re-query.
 */
using System.Windows.Input;

namespace GallaRia.ViewModels;

/// <summary>Comando de ViewModel sobre um delegate, reavaliado pelo CommandManager do WPF.</summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    private readonly Action<object?> _execute = execute ?? throw new ArgumentNullException(nameof(execute));

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
