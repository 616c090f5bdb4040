/*
 * Ties a window's lifetime to a LineConfigManagerViewModel taken from DataContext. Its
 * CloseRequested event closes the window through WindowChrome. The handler is moved whenever
 * DataContext changes and removed on close, and a WindowChrome registration made at construction
 * is disposed when the window closes.
 */
namespace TEMImage.Features.LineIntervals.Presentation.Views {
    using System;
    using Avalonia.Controls;
    using TEMImage.Features.LineIntervals.Presentation.ViewModels;
    using TEMImage.Shared.UI.Windowing;

    public partial class LineConfigManagerWindow : Window {
        private readonly IDisposable _nativeWindowStylesRegistration;
        private LineConfigManagerViewModel _viewModel;

        public LineConfigManagerWindow() {
            // Made before InitializeComponent and kept until OnClosed disposes it.
            _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
            InitializeComponent();
        }

        protected override void OnOpened(EventArgs e) {
            base.OnOpened(e);
            WindowChrome.EnsureModalAttention(this);
        }

        protected override void OnClosed(EventArgs e) {
            // Unsubscribing here keeps the view model from holding a handler to a closed window.
            if (_viewModel != null) {
                _viewModel.CloseRequested -= OnCloseRequested;
                _viewModel = null;
            }
            _nativeWindowStylesRegistration.Dispose();
            base.OnClosed(e);
        }

        protected override void OnDataContextChanged(EventArgs e) {
            base.OnDataContextChanged(e);
            // Detaching the old view model first means a replaced one can no longer close this
            // window; a DataContext of any other type leaves _viewModel null.
            if (_viewModel != null) {
                _viewModel.CloseRequested -= OnCloseRequested;
            }
            _viewModel = DataContext as LineConfigManagerViewModel;
            if (_viewModel != null) {
                _viewModel.CloseRequested += OnCloseRequested;
            }
        }

        private void OnCloseRequested(object sender, EventArgs e) {
            WindowChrome.Close(this);
        }
    }
}
