namespace MITEVEX.Core.ViewModels.ViewModels.Dialogs;

using MITEVEX.Core.ViewModels.Services.Dialogs;

/// <summary>
/// Base view model for dialog view models.
/// </summary>
public abstract class DialogViewModelBase: ViewModelBase
{
    /// <summary>
    /// Closes the dialog.
    /// </summary>
    public abstract void Close();
}

/// <summary>
/// Base view model for dialog view models.
/// </summary>
/// <typeparam name="TResult">The type of result that the dialog is expected to return.</typeparam>
public class DialogViewModelBase<TResult>: DialogViewModelBase
{
    private TaskCompletionSource<TResult> _taskCompletionSource = new TaskCompletionSource<TResult>();

    /// <summary>
    /// Shows the dialog and waits for it to close.
    /// </summary>
    public async Task<TResult> ShowDialogAsync(IWindowDialogService windowService, DialogSize? initialWindowSize = null, DialogSize? minimumWindowSize = null, DialogSize? maximumInitialWindowSize = null, bool canResize = false)
    {
        // A completed source is replaced so the same instance can be shown again; closing an
        // already completed source would be ignored and the old result returned at once.
        if (_taskCompletionSource.Task.IsCompleted)
        {
            _taskCompletionSource = new TaskCompletionSource<TResult>();
        }

        // The window task completes when the window closes; the disposable closes the window from
        // code.
        var (windowDisposable, windowTask) = windowService.ShowDialog(this, initialWindowSize, minimumWindowSize, maximumInitialWindowSize, canResize);

        OnShow();

        var dialogTask = _taskCompletionSource.Task;

        // Whichever finishes first decides the cleanup. If the user closes the window, the result
        // is the default of TResult, for example null or false.
        if (await Task.WhenAny(windowTask, dialogTask) == windowTask)
        {
            // The window was closed before the dialog closed, so we need to close the dialog
            Close(default);
        }
        else
        {
            // The dialog was closed, so we need to close the window
            windowDisposable.Dispose();
        }

        OnClose();

        // The source is always completed by this point, so this returns without waiting.
        return await dialogTask;
    }
    /// <summary>
    /// Shows the dialog and waits for it to close.
    /// </summary>
    /// <param name="windowService">The window dialog service.</param>
    /// <param name="initialWindowSize">The initial size of the window.</param>
    /// <param name="minimumWindowSize">The minimum size of the window.</param>
    /// <param name="maximumInitialWindowSize">The maximum initial size of the window.</param>
    /// <param name="canResize">Whether the window can be resized.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the result of the dialog.</returns>
    public async Task<TResult> ShowAsync(IWindowDialogService windowService, DialogSize? initialWindowSize = null, DialogSize? minimumWindowSize = null, DialogSize? maximumInitialWindowSize = null, bool canResize = false)
    {
        if (_taskCompletionSource.Task.IsCompleted)
        {
            _taskCompletionSource = new TaskCompletionSource<TResult>();
        }

        var (windowDisposable, windowTask) = windowService.Show(this, initialWindowSize, minimumWindowSize, maximumInitialWindowSize, canResize);

        OnShow();

        var dialogTask = _taskCompletionSource.Task;

        // Same race as the modal version; only the window service call differs.
        if (await Task.WhenAny(windowTask, dialogTask) == windowTask)
        {
            // The window was closed before the dialog closed, so we need to close the dialog
            Close(default);
        }
        else
        {
            // The dialog was closed, so we need to close the window
            windowDisposable.Dispose();
        }

        OnClose();

        return await dialogTask;
    }
    
    /// <summary>
    /// Shows the dialog and waits for it to close.
    /// </summary>
    public async Task<TResult> ShowDialogAsync(IOverlayDialogService overlayDialogService)
    {
        if (_taskCompletionSource.Task.IsCompleted)
        {
            _taskCompletionSource = new TaskCompletionSource<TResult>();
        }
        
        // An overlay has no close task of its own, so only Close ends the wait and removes the
        // overlay.
        var overlayDisposable = overlayDialogService.Show(this);

        OnShow();

        var result =  await _taskCompletionSource.Task;
  
        overlayDisposable.Dispose();

        OnClose(); 

        return result;
    }


    /// <summary>
    /// Closes the dialog with a result.
    /// </summary>
    /// <param name="result">The result of the dialog.</param>
    public void Close(TResult result)
    {
        // TrySetResult keeps the first result; later calls, including the default from a window
        // close, have no effect.
        _taskCompletionSource.TrySetResult(result);
    }

    /// <summary>
    /// Closes the dialog.
    /// </summary>
    public override void Close()
    {
        Close(default);
    }

    /// <summary>
    /// Called when the dialog is shown.
    /// </summary>
    protected virtual void OnShow()
    {

    }

    /// <summary>
    /// Called when the dialog is closed.
    /// </summary>
    protected virtual void OnClose()
    {
        
    }
}
