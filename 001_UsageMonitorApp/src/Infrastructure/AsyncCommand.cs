using System.Windows.Input;

namespace UsageMonitor.App.Infrastructure;

/// <summary>Runs an asynchronous action; while it runs the command cannot run again, so a double click starts one.</summary>
public sealed class AsyncCommand(Func<Task> execute) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running;

    public async void Execute(object? parameter)
    {
        if (_running) return;
        SetRunning(true);
        try
        {
            await execute();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // An exception leaving async void would end the whole program.
            System.Windows.MessageBox.Show(exception.Message, "SS USAGE", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            SetRunning(false);
        }
    }

    private void SetRunning(bool running)
    {
        _running = running;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
