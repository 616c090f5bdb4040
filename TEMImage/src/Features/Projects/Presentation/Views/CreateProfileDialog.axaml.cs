/*
 * Hosts a profile-creation view model in a modal window: it listens for the view model's close
 * request, stores the result it passes, and then closes the window. The subscription follows
 * DataContext and is swapped each time it changes. On close, the window unsubscribes and disposes
 * the native taskbar style registration taken out in the constructor.
 */
using Avalonia.Controls;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.Projects.Presentation.Views
{
    public partial class CreateProfileDialog : Window
    {
        private readonly System.IDisposable _nativeWindowStylesRegistration;
        private CreateProfileDialogViewModel? _viewModel;

        /// <summary>
        /// Stays null if the window closes by any route other than a close request, or if the
        /// request passes null.
        /// </summary>
        public CreateProfileDialogResult? Result { get; private set; }

        public CreateProfileDialog()
        {
            _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
            InitializeComponent();
            AttachViewModel();
        }

        protected override void OnOpened(System.EventArgs e)
        {
            base.OnOpened(e);
            WindowChrome.EnsureModalAttention(this);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            if (_viewModel is not null)
            {
                _viewModel.CloseRequested -= OnCloseRequested;
                _viewModel = null;
            }

            _nativeWindowStylesRegistration.Dispose();
            base.OnClosed(e);
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            AttachViewModel();
        }

        private void AttachViewModel()
        {
            // Unsubscribing first keeps repeated calls from adding the handler twice.
            if (_viewModel is not null)
            {
                _viewModel.CloseRequested -= OnCloseRequested;
            }

            // A DataContext of any other type leaves no view model attached, so no close request
            // is heard.
            _viewModel = DataContext as CreateProfileDialogViewModel;

            if (_viewModel is not null)
            {
                _viewModel.CloseRequested += OnCloseRequested;
            }
        }

        private void OnCloseRequested(CreateProfileDialogResult? result)
        {
            Result = result;
            WindowChrome.Close(this);
        }
    }
}
