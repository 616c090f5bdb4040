namespace MITEVEX.Core.ViewModels.ViewModels.Dialogs;

using Services.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using System.Reactive.Concurrency;

/// <summary>
/// A view model for a loading dialog.
/// </summary>
public partial class LoadingDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial string Message { get; private set; }

    private readonly CancellationTokenSource _cancellationSource = new CancellationTokenSource();

    private LoadingDialogViewModel(string message)
    {
        // A null message falls back to "Loading".
        Message = message ?? "Loading";
    }

    /// <summary>
    /// Shows the loading dialog
    /// </summary>
    /// <param name="overlayService">The overlay service</param>
    /// <param name="message">The message</param>
    public static LoadingDialogViewModel ShowLoading(IOverlayDialogService overlayService, string? message)
    {
        var loadingDialog = new LoadingDialogViewModel(message);
        
        // Scheduled on the UI thread and not awaited, so the caller gets the view model back at
        // once and can hide it later.
        RxApp.MainThreadScheduler.Schedule(async () =>
        {
            try
            {
                // The overlay stays until the token is cancelled. Any exception, including the
                // cancellation raised by Hide, is ignored.
                await overlayService.ShowMessage(null, loadingDialog, null, null, null, loadingDialog._cancellationSource.Token);

            }
            catch (Exception)
            {
            }
        });
        

        return loadingDialog;
    }

    /// <summary>
    /// Shows the loading dialog
    /// </summary>
    /// <param name="overlayService">The overlay service</param>
    /// <returns>The loading dialog, used to hide it</returns>
    public static LoadingDialogViewModel ShowLoading(IOverlayDialogService overlayService)
    {
        return ShowLoading(overlayService, null);
    }

    /// <summary>
    /// Hides the loading dialog
    /// </summary>
    public async Task Hide()
    {
        // Cancelling removes the overlay. Call Hide only once: the source is disposed afterwards,
        // and a second cancel throws ObjectDisposedException.
        await _cancellationSource.CancelAsync();
        _cancellationSource.Dispose();
    }
}
