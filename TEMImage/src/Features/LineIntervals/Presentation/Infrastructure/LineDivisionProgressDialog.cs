/*
 * Shows a modal progress window over the main window while an async operation runs, and feeds the
 * operation's status reports into the window's view model. Calls made off the UI thread are passed
 * through the dispatcher before anything is shown. With no desktop main window, the operation
 * still runs, but its reports are discarded. The window is closed and its dialog task awaited even
 * when the operation throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using TEMImage.Features.LineIntervals.Presentation.ViewModels;
using TEMImage.Features.LineIntervals.Presentation.Views;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Pages.Main;

namespace TEMImage.Features.LineIntervals.Presentation.Infrastructure;

/// <summary>
/// Runs line-division work behind a modal progress window owned by the main window.
/// </summary>
public sealed class LineDivisionProgressDialog : ILineDivisionProgressDialog
{
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// Initializes a new instance that marshals dialog work through the process UI dispatcher.
    /// </summary>
    /// <param name="dispatcher">The process UI dispatcher. Must not be <see langword="null"/>.</param>
    public LineDivisionProgressDialog(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <inheritdoc />
    public async Task RunAsync(string title, string initialStatus, Func<IProgress<string>, Task> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Off the UI thread, the whole call is handed to the dispatcher, so window creation and
        // view-model writes happen where CheckAccess holds.
        if (!_dispatcher.CheckAccess())
        {
            await _dispatcher.PostAsync(() => RunAsync(title, initialStatus, operation));
            return;
        }

        MainWindow? mainWindow = GetMainWindow();
        if (mainWindow is null)
        {
            await operation(new CallbackProgress(_ => { }));
            return;
        }

        LineDivisionProgressViewModel viewModel = new(title, initialStatus);
        LineDivisionProgressWindow progressWindow = new(viewModel);
        // The dialog task is kept rather than awaited here, because it finishes only when the
        // window closes, which happens in the finally block.
        Task dialogTask = progressWindow.ShowDialog(mainWindow);
        try
        {
            // Wait for the modal to reach a rendered state before the division worker starts.
            await _dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Render);
            // Reports from worker threads are posted to the UI thread, while reports raised on it
            // update the status text at once.
            IProgress<string> progress = new CallbackProgress(status =>
            {
                if (_dispatcher.CheckAccess())
                {
                    viewModel.StatusText = status;
                    return;
                }

                _dispatcher.Post(() => viewModel.StatusText = status);
            });
            await operation(progress);
        }
        finally
        {
            // The window must be closed before the dialog task is awaited, or that await would not
            // finish.
            progressWindow.CompleteAndClose();
            await dialogTask;
        }
    }

    private static MainWindow? GetMainWindow()
    {
        // Yields null for non-desktop lifetimes or when the main window is not a MainWindow, which
        // makes RunAsync skip the dialog.
        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow mainWindow }
            ? mainWindow
            : null;
    }

    /// <summary>
    /// Runs the callback directly on the reporting thread, and the callback given in RunAsync
    /// chooses the thread.
    /// </summary>
    private sealed class CallbackProgress : IProgress<string>
    {
        private readonly Action<string> _callback;

        public CallbackProgress(Action<string> callback)
        {
            _callback = callback;
        }

        public void Report(string value)
        {
            _callback(value);
        }
    }
}
