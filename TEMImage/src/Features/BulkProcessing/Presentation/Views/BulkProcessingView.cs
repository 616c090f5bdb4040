/*
 * Hosts a floating window for a bulk-processing view model and turns that model's state changes
 * into window behaviour. When the view-model constructor is used, it subscribes to the model's
 * close request and property changes, and OnClosed removes those subscriptions. While IsProcessing
 * is true it shows the owner's overlay, disables the other application windows, stays topmost
 * unless a cancel prompt is showing, and refuses to close. ConstrainToOwnerScreen sizes the window
 * from theme resources before it is shown, and left clicks in the line list go to HandleLineClick.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using TEMImage.Features.BulkProcessing.Presentation.ViewModels;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Shared.UI.Pages.Main;
using TEMImage.Shared.UI.Windowing;
using TEMImage.Shared.UI.WIndowSizing;

namespace TEMImage.Features.BulkProcessing.Presentation.Views
{
    /// <summary>
    /// Code-behind for BulkProcessingView: non-modal floating panel for bulk
    /// processing. The work itself lives in the view model; this view is
    /// responsible only for window plumbing and one list click handler
    /// (multi-toggle / shift-range).
    /// </summary>
    public partial class BulkProcessingView : Window, IPreShowScreenConstrainable
    {
        private const string DesiredWidthResourceKey = "Window.Width.Medium";
        private const string DesiredHeightResourceKey = "Window.Height.Small";
        /// <summary>
        /// Created in each constructor and disposed in OnClosed.
        /// </summary>
        private readonly IDisposable _nativeWindowStylesRegistration;

        /// <summary>
        /// No view model is attached here, so the RequestClose and PropertyChanged handlers are not
        /// subscribed.
        /// </summary>
        public BulkProcessingView()
        {
            _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
            this.InitializeComponent();
        }

        /// <summary>
        /// Marks this overload as the one dependency injection uses when it builds the window.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public BulkProcessingView(BulkProcessingViewModel viewModel)
        {
            _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);

            this.InitializeComponent();
            this.DataContext = viewModel;

            viewModel.RequestClose += OnRequestClose;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        public void ConstrainToOwnerScreen(Window owner)
        {
            double desiredWidth = GetDimensionResource(DesiredWidthResourceKey);
            double desiredHeight = GetDimensionResource(DesiredHeightResourceKey);
            // Prefers the screen holding the owner and falls back to the primary screen; with
            // neither, the desired size is used as is.
            var screen = owner.Screens?.ScreenFromWindow(owner) ?? owner.Screens?.Primary;
            if (screen is null)
            {
                this.Width = desiredWidth;
                this.Height = desiredHeight;
                return;
            }

            // The working area is in physical pixels, so dividing by Scaling gives
            // device-independent units. For example, 1920 pixels at scaling 1.5 gives 1280, so a
            // desired width of 1400 becomes 1280.
            this.Width = Math.Min(desiredWidth, screen.WorkingArea.Width / screen.Scaling);
            this.Height = Math.Min(desiredHeight, screen.WorkingArea.Height / screen.Scaling);
        }

        private double GetDimensionResource(string resourceKey)
        {
            // Only a resource that is already a double matches here; a missing resource or one of
            // another type throws.
            if (this.FindResource(resourceKey) is double value)
            {
                return value;
            }

            throw new InvalidOperationException($"Missing window dimension resource: {resourceKey}");
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            WindowChrome.EnsureModalAttention(this);
        }

        private void OnRequestClose()
        {
            WindowChrome.Close(this);
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (DataContext is not BulkProcessingViewModel viewModel)
            {
                return;
            }

            // An IsProcessing change matches both checks, so it updates the busy state and also
            // Topmost.
            if (e.PropertyName == nameof(BulkProcessingViewModel.IsProcessing))
            {
                SetAppBusy(viewModel.IsProcessing);
            }

            if (e.PropertyName is nameof(BulkProcessingViewModel.IsProcessing)
                or nameof(BulkProcessingViewModel.IsCancelPrompting))
            {
                UpdateTopmost(viewModel);
            }
        }

        /// <summary>
        /// Topmost is true while processing but suppressed while the cancel
        /// confirmation is pending. The window is activated whenever it
        /// becomes topmost.
        /// </summary>
        private void UpdateTopmost(BulkProcessingViewModel vm)
        {
            // While the cancel prompt is up the window drops its topmost state, and it regains it
            // once the prompt clears during processing.
            Topmost = vm.IsProcessing && !vm.IsCancelPrompting;
            if (Topmost)
            {
                Activate();
            }
        }

        private void SetAppBusy(bool busy)
        {
            (this.Owner as MainWindow)?.SetProcessingOverlayVisible(busy);
            if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            {
                return;
            }

            // This window and its owner stay enabled, so the panel remains usable and the owner is
            // covered by its overlay instead.
            foreach (var window in lifetime.Windows)
            {
                if (window == this || window == this.Owner)
                {
                    continue;
                }

                window.IsEnabled = !busy;
            }
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Any close attempt is cancelled while processing is running.
            if (DataContext is BulkProcessingViewModel viewModel && viewModel.IsProcessing)
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Re-enables the other windows in case this one closes while still marked busy.
            SetAppBusy(false);
            if (DataContext is BulkProcessingViewModel viewModel)
            {
                viewModel.RequestClose -= OnRequestClose;
                viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
            _nativeWindowStylesRegistration.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Line list pointer handler. Forwards left-button presses to the
        /// view model's multi-toggle / shift-range dispatcher.
        /// </summary>
        private void OnLineListPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is not BulkProcessingViewModel viewModel)
            {
                return;
            }

            // Only presses whose source control is bound to a line item are handled; presses on
            // other parts of the list are ignored.
            if (e.Source is not Control { DataContext: LineSelectionItemViewModel item })
            {
                return;
            }

            // If the sender is not a Control, the button check is skipped and the press is
            // forwarded.
            if (sender is Control listBox && !e.GetCurrentPoint(listBox).Properties.IsLeftButtonPressed)
            {
                return;
            }

            bool shiftHeld = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            viewModel.HandleLineClick(item, shiftHeld);
        }
    }
}
