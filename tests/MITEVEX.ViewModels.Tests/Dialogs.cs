/*
 * Records each dialog window and overlay that the view models open, and answers it on a background
 * task with the result from Answer. Window Show, ShowDialog and overlay Show all go through Open,
 * which adds the dialog to a list under a lock. When Answer returns a button, Open closes the
 * dialog with it. Shown hands out a copy taken under the same lock, so a test can poll it while
 * answers are still running.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The program's dialog windows and overlays as a user at the screen meets them: each dialog is
/// kept in Shown, and the test's Answer decides which button the user presses (null leaves the
/// dialog open).
/// </summary>
public sealed class Dialogs : IWindowDialogService, IOverlayDialogService
{
    private readonly List<GenericDialogViewModel> _shown = [];

    public Func<GenericDialogViewModel, Task<DialogResult?>> Answer { get; set; } = _ => Task.FromResult<DialogResult?>(DialogResult.Yes);

    public IReadOnlyList<GenericDialogViewModel> Shown
    {
        // The copy lets a caller such as a Desk.Until condition enumerate the dialogs while Open
        // adds new ones on another thread.
        get { lock (_shown) return _shown.ToList(); }
    }

    public IEnumerable<string> Titles => Shown.Select(x => x.Title);

    public bool DismissDialogOnOutsideClick { get; set; }
    public bool DismissDialogOnEscape { get; set; }
    public bool DismissDialogOnWindowDeactivated { get; set; }

    /// <summary>
    /// The returned Task comes from a TaskCompletionSource that nothing completes, so awaiting it
    /// never resumes; only Answer ends a dialog, through dialog.Close.
    /// </summary>
    public (IDisposable, Task) Show(object content, DialogSize? initialWindowSize, DialogSize? minimumWindowSize = null, DialogSize? maximumInitialWindowSize = null, bool canResize = false) =>
        (Open(content), new TaskCompletionSource().Task);

    public (IDisposable, Task) ShowDialog(object content, DialogSize? initialWindowSize, DialogSize? minimumWindowSize = null, DialogSize? maximumInitialWindowSize = null, bool canResize = false) =>
        (Open(content), new TaskCompletionSource().Task);

    IDisposable IOverlayDialogService.Show(object content) => Open(content);

    void IOverlayDialogService.Close()
    {
    }

    private IDisposable Open(object content)
    {
        // Content of any other type throws InvalidCastException here, before anything is recorded.
        var dialog = (GenericDialogViewModel)content;
        lock (_shown) _shown.Add(dialog);
        // Not awaited, so Open returns, and the dialog is already in Shown, before Answer runs; an
        // exception thrown by Answer ends only this task and leaves the dialog open.
        _ = Task.Run(async () =>
        {
            var result = await Answer(dialog);
            if (result is { } pressed)
                dialog.Close(pressed);
        });
        // Disposing this handle does nothing: the dialog stays in Shown and is not closed.
        return new Closer();
    }

    private sealed class Closer : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
