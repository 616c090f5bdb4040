/*
 * Modal window that listens for its DeleteProfilesDialogViewModel's close request, stores the
 * result it carries and closes itself. The subscription follows data context changes and is
 * dropped on close, together with the native taskbar style registration.
 */
using Avalonia.Controls;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.Projects.Presentation.Views;

public partial class DeleteProfilesDialog : Window
{
    private readonly IDisposable _nativeWindowStylesRegistration;
    private DeleteProfilesDialogViewModel? _viewModel;

    /// <summary>
    /// Stays null if the window closes without the view model's close request.
    /// </summary>
    public DeleteProfilesDialogResult? Result { get; private set; }

    public DeleteProfilesDialog()
    {
        // Released in OnClosed once the window is gone.
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        AttachViewModel();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowChrome.EnsureModalAttention(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.CloseRequested -= OnCloseRequested;
            _viewModel = null;
        }

        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        AttachViewModel();
    }

    /// <summary>
    /// Unsubscribes the previous view model first so a replaced data context can't close this
    /// window; a data context of another type leaves none subscribed.
    /// </summary>
    private void AttachViewModel()
    {
        if (_viewModel is not null)
        {
            _viewModel.CloseRequested -= OnCloseRequested;
        }

        _viewModel = DataContext as DeleteProfilesDialogViewModel;

        if (_viewModel is not null)
        {
            _viewModel.CloseRequested += OnCloseRequested;
        }
    }

    private void OnCloseRequested(DeleteProfilesDialogResult result)
    {
        Result = result;
        WindowChrome.Close(this);
    }
}
