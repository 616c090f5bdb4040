/*
 * Shows the already-running window for a new view model and checks its message text, and that its
 * only button runs the view model's exit command.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MITEVEX.ViewModels.ViewModels.AlreadyRunning;
using MITEVEX.Views.AlreadyRunning;

namespace MITEVEX.Views.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Second_start_shows_the_already_running_window_with_its_exit_command()
    {
        // As Program does when another copy already holds the lock.
        var viewModel = new AlreadyRunningViewModel();
        var window = new AlreadyRunningWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("Ixnoren is already running on this computer.",
            window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        var exit = window.GetVisualDescendants().OfType<Button>().Single();
        // Same instance, not merely an equal command: the button must be bound to the view model's
        // own ExitCommand.
        Assert.Same(viewModel.ExitCommand, exit.Command);
    }
}
