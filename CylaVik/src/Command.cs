/*
 * A button's command around a plain or an asynchronous action; it is always enabled, and the
 * window decides through its own bindings when a button can be pressed.
 */
using System.Windows.Input;

namespace CylaVik;

public sealed class Command(Func<Task> run) : ICommand
{
    public Command(Action run) : this(() =>
    {
        run();
        return Task.CompletedTask;
    })
    {
    }

    event EventHandler? ICommand.CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public async void Execute(object? parameter) => await run();
}
