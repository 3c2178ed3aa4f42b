/*
 * Synchronous command with no running guard. CanExecute asks only the optional predicate, and
 * Refresh makes bound controls ask again.
 */
using System.Windows.Input;
namespace ObdaZo.Launcher;
public sealed class RelayCommand(Action execute, Func<bool>? can = null) : ICommand
{
    private readonly Action _execute = execute; private readonly Func<bool>? _canExecute = can;
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public event EventHandler? CanExecuteChanged;
    public void Execute(object? parameter) => _execute();
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
