/*
 * Init-only set of options for a dialog window: title, content, button captions, size limits and
 * an optional cancellation token. By default the window can be closed but can be neither maximized
 * nor resized, and every property without an initializer stays null until set.
 */
using System.Threading;
using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.Core.ViewModels.Services.Dialogs;

public class WindowDialogConfig
{
    public string? Title { get; init; }
    public object? Content { get; init; }
    public string? YesText { get; init; }
    public string? NoText { get; init; }
    public string? CancelText { get; init; }
    public bool CanClose { get; init; } = true;
    public bool CanMaximize { get; init; } = false;
    public bool CanResize { get; init; } = false;
    public DialogSize? InitialSize { get; init; }
    public DialogSize? MinimumSize { get; init; }
    public DialogSize? MaximumInitialSize { get; init; }
    public CancellationToken? CancellationToken { get; init; }
}
