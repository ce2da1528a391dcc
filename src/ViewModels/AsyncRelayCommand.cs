using System.Windows.Input;

namespace PrivoTix.ViewModels;

public class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _ = ExecuteAsync();

    /// <summary>The run that Execute starts, exposed so that it can be awaited.</summary>
    public Task ExecuteAsync() => execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
