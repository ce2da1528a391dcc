/*
 * Command that runs the given action with its parameter and can always execute, so its
 * CanExecuteChanged never fires.
 */
using System.Windows.Input;

namespace PrivoTix.ViewModels;

public class RelayCommand(Action<object?> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute(parameter);
}
