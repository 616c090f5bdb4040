using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// The program's dialog windows and overlays as a user at the screen meets them: each dialog is
/// kept in Shown and handed to the test's Answer on the UI thread, which presses its buttons as
/// the user would. Like the dialog window, it hands its content the overlay service.
/// </summary>
public sealed class Dialogs : IWindowDialogService, IOverlayDialogService
{
    private readonly List<GenericDialogViewModel> _shown = [];

    public Func<GenericDialogViewModel, Task> Answer { get; set; } = dialog => dialog.YesCommand.ExecuteAsync(null);

    public IReadOnlyList<GenericDialogViewModel> Shown
    {
        get { lock (_shown) return _shown.ToList(); }
    }

    public bool DismissDialogOnOutsideClick { get; set; }
    public bool DismissDialogOnEscape { get; set; }
    public bool DismissDialogOnWindowDeactivated { get; set; }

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
        var dialog = (GenericDialogViewModel)content;
        lock (_shown) _shown.Add(dialog);
        if (dialog.Content is IServiceTarget target)
            target.RegisterService(typeof(IOverlayDialogService), this);
        Avalonia.Threading.Dispatcher.UIThread.Post(async () => await Answer(dialog));
        return new Closer();
    }

    private sealed class Closer : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
