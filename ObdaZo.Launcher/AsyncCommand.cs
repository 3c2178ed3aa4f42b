/*
 * Wraps an async delegate as a command that is disabled while a run is in progress. It raises
 * CanExecuteChanged at the start and the end of each run.
 */
using System.Windows.Input;
namespace ObdaZo.Launcher;
public sealed class AsyncCommand(Func<Task> execute, Func<bool>? can = null) : ICommand
{
    private readonly Func<Task> _execute = execute; private readonly Func<bool>? _canExecute = can; private bool _running;
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);
    public event EventHandler? CanExecuteChanged;
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        _running = true; CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        // The flag is reset in finally even when the delegate throws.
        try { await _execute(); } finally { _running = false; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
    }
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
