/*
 * Tests the dialog helpers called on an IWindowDialogService, using a fake service that records
 * the shown GenericDialogViewModel. The fake keeps the dialog's window open until the test closes
 * it. One test drives a work dialog whose content first blocks and then fails once. The other
 * closes the window before any answer is given.
 */
using System.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.Core.ViewModels.Tests;

public class DialogTests
{
    /// <summary>
    /// A window service that keeps the shown dialog open until the test closes its window.
    /// </summary>
    private sealed class Windows : IWindowDialogService
    {
        /// <summary>
        /// The task returned with each shown dialog stays pending until CloseWindow completes it,
        /// and TrySetResult allows repeated calls without throwing.
        /// </summary>
        private readonly TaskCompletionSource _closed = new();

        public GenericDialogViewModel? Shown { get; private set; }

        public bool IsOpen { get; private set; }

        public void CloseWindow() => _closed.TrySetResult();

        public (IDisposable, Task) Show(object content, DialogSize? initialWindowSize, DialogSize? minimumWindowSize = null, DialogSize? maximumInitialWindowSize = null, bool canResize = false) =>
            ShowDialog(content, initialWindowSize, minimumWindowSize, maximumInitialWindowSize, canResize);

        public (IDisposable, Task) ShowDialog(object content, DialogSize? initialWindowSize, DialogSize? minimumWindowSize = null, DialogSize? maximumInitialWindowSize = null, bool canResize = false)
        {
            // The cast throws if the content is not a GenericDialogViewModel, so the tests rely on
            // the helpers wrapping their content in one.
            Shown = (GenericDialogViewModel)content;
            IsOpen = true;
            return (new Closer(this), _closed.Task);
        }

        /// <summary>
        /// Disposing the handle returned with the window marks it closed, which the first test
        /// reads through IsOpen.
        /// </summary>
        private sealed class Closer(Windows windows) : IDisposable
        {
            public void Dispose() => windows.IsOpen = false;
        }
    }

    /// <summary>
    /// A form that can only be sent once filled in, and whose sending fails the first time.
    /// </summary>
    private sealed class Form : IDoWorkDialogContent
    {
        private bool _filledIn;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int Attempts { get; private set; }

        public bool CanProceed => _filledIn;

        public string YesText => "Send";

        public void FillIn()
        {
            _filledIn = true;
            // The test expects YesCommand.CanExecute to become true right after this notification.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanProceed)));
        }

        /// <summary>
        /// The first attempt returns None and every later one returns Yes, so one failed send has
        /// to leave the dialog open.
        /// </summary>
        public Task<DialogResult> DoYesWork() => Task.FromResult(++Attempts == 1 ? DialogResult.None : DialogResult.Yes);
    }

    [Fact]
    public async Task A_work_dialog_answers_yes_only_once_its_content_may_proceed_and_its_work_succeeds()
    {
        var windows = new Windows();
        var form = new Form();
        var answer = windows.ShowDoWorkDialog("Feedback", form, new DialogSize(400, 300));
        var dialog = windows.Shown!;
        Assert.Equal("Send", dialog.YesText);
        Assert.False(dialog.YesCommand.CanExecute(null));

        form.FillIn();
        Assert.True(dialog.YesCommand.CanExecute(null));
        await dialog.YesCommand.ExecuteAsync(null);
        // After the failed first attempt the answer is still pending and the window is still open.
        Assert.False(answer.IsCompleted);
        Assert.True(windows.IsOpen);

        await dialog.YesCommand.ExecuteAsync(null);
        Assert.Equal(DialogResult.Yes, await answer);
        Assert.False(windows.IsOpen);
        // Two attempts ran: the failed one and the one that succeeded.
        Assert.Equal(2, form.Attempts);
    }

    [Fact]
    public async Task Closing_the_window_before_answering_gives_no_answer()
    {
        var windows = new Windows();
        var answer = windows.ShowDialog("Confirm", "Place the order?", "Yes", "No");

        windows.CloseWindow();

        // Closing the window completes the answer with None, and a later Yes does not change it.
        Assert.Equal(DialogResult.None, await answer);
        await windows.Shown!.YesCommand.ExecuteAsync(null);
        Assert.Equal(DialogResult.None, await answer);
    }
}
