using System.Windows.Input;

namespace SpectrumAnalyzer.ViewModels;

/// <summary>A button command whose enabled state the view model refreshes when it changes.</summary>
public class RelayCommand(Action execute, Func<bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute();
    public void Execute(object? parameter) => execute();
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Awaits the task and hands any exception to onError, so a failed start shows its message and
/// does not end the program.
/// </summary>
public sealed class AsyncCommand(Func<Task> execute, Action<Exception> onError, Func<bool> canExecute)
    : RelayCommand(() => Run(execute, onError), canExecute)
{
    private static async void Run(Func<Task> execute, Action<Exception> onError)
    {
        try { await execute(); }
        catch (Exception ex) { onError(ex); }
    }
}
