using System.Windows.Input;

namespace FanTray.App.ViewModels;

/// <summary>Comando de delegates. O estado dos botões segue o
/// <see cref="CommandManager.RequerySuggested"/>: os view models só chamam
/// <see cref="CommandManager.InvalidateRequerySuggested"/>.</summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    /// <summary>
    /// Handlers are forwarded to CommandManager.RequerySuggested, so this command never raises the
    /// event itself; CanExecute is re-queried when anything invalidates.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);
}
