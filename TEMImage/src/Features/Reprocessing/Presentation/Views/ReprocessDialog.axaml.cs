using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TEMImage.Features.Reprocessing.Presentation.ViewModels;

namespace TEMImage.Features.Reprocessing.Presentation.Views
{
    /// <summary>
    /// Reprocess dialog with the stacking settings and the low- and high-moment
    /// filter tabs. Its result is completed when the view model requests closing.
    /// </summary>
    public partial class ReprocessDialog : Window
    {
        private const string DesiredWidthResourceKey = "Window.Width.Small";
        private const string DesiredHeightResourceKey = "Reprocess.Dialog.Height";

        private ReprocessDialogViewModel? _viewModel;
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting caller from resuming inside
        /// TrySetResult, so the caller does not run while Close or OnClosed is still in progress.
        /// </summary>
        private readonly TaskCompletionSource<bool?> _resultTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ReprocessDialog()
        {
            InitializeComponent();
            AttachViewModel();
        }

        public Task<bool?> WaitForResultAsync()
        {
            return _resultTcs.Task;
        }

        /// <summary>
        /// Shows this dialog owned by the given window, first scaling its size
        /// down so that it fits the working area of the owner's screen.
        /// </summary>
        public void Show(Window owner)
        {
            ConstrainInitialSizeToOwnerScreen(owner);
            base.Show(owner);
        }

        private void ConstrainInitialSizeToOwnerScreen(Window owner)
        {
            Avalonia.Platform.Screen? screen = owner.Screens?.ScreenFromWindow(owner)
                                              ?? owner.Screens?.Primary;
            if (screen == null)
            {
                return;
            }

            double scale = screen.Scaling;
            // WorkingArea is in physical pixels. Dividing by Scaling converts it to the
            // device-independent units used for Width and Height.
            double usableWidth = screen.WorkingArea.Width / scale;
            double usableHeight = screen.WorkingArea.Height / scale;

            double desiredWidth = GetDimensionResource(DesiredWidthResourceKey);
            double desiredHeight = GetDimensionResource(DesiredHeightResourceKey);

            // The scale is capped at 1 so the dialog only shrinks and never grows. Width and
            // height share one factor to keep the aspect ratio. For example, a usable height of
            // 560 with a desired height of 700 gives 0.8 for both.
            double maxScale = Math.Min(1d,
                Math.Min(usableWidth / desiredWidth, usableHeight / desiredHeight));

            Width = desiredWidth * maxScale;
            Height = desiredHeight * maxScale;
        }

        private double GetDimensionResource(string resourceKey)
        {
            // This throws rather than falling back, because a missing or non-double resource would
            // make the scale computation meaningless.
            return this.FindResource(resourceKey) is double value
                ? value
                : throw new InvalidOperationException($"Missing window dimension resource: {resourceKey}");
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            AttachViewModel();
        }

        /// <summary>
        /// Ties the dialog result to the view model's close signal and releases
        /// the old view model's subscription before attaching the new one.
        /// </summary>
        private void AttachViewModel()
        {
            if (_viewModel is not null)
            {
                // The old view model is unsubscribed first, so a replaced DataContext can no
                // longer close this window.
                _viewModel.CloseRequested -= OnCloseRequested;
            }

            _viewModel = DataContext as ReprocessDialogViewModel;

            if (_viewModel is not null)
            {
                _viewModel.CloseRequested += OnCloseRequested;
            }
        }

        private void OnCloseRequested(bool? result)
        {
            _resultTcs.TrySetResult(result);
            Close();
        }

        /// <summary>
        /// Intercepts user-initiated close attempts and closes only after the view
        /// model confirms. Programmatic closes skip the check.
        /// </summary>
        protected override async void OnClosing(WindowClosingEventArgs e)
        {
            // e.Cancel must be set before the await, because the event's outcome is read as soon
            // as the handler yields. The later Close() is programmatic and so passes straight
            // through here.
            if (!e.IsProgrammatic && _viewModel != null)
            {
                e.Cancel = true;
                bool canClose = await _viewModel.ConfirmCloseAsync();
                if (canClose)
                {
                    Close();
                }
                return;
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // When CloseRequested already set the result, this TrySetResult is a no-op. Otherwise,
            // such as a confirmed manual close, the caller receives null.
            _resultTcs.TrySetResult(null);
            base.OnClosed(e);
        }
    }
}
