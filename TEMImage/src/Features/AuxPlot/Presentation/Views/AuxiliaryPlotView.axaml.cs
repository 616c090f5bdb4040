/*
 * Hosts the auxiliary OxyPlot chart, keeping only middle-button panning, and turns pointer motion
 * into a data x value and a 0..1 plot-area fraction that it sends to the view model. The view
 * model's overlay-invalidated event is subscribed only while the control has a visual root.
 * Attaching, a data context change, a size change or that event all call RefreshCursorOverlay,
 * which shows or hides the cursor from the view model's current x. Size and plot-area changes also
 * shift the vertical title to stay centered on the plot area.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using OxyPlot;
using TEMImage.Features.AuxPlot.Presentation.Infrastructure;
using TEMImage.Features.AuxPlot.Presentation.ViewModels;
using TEMImage.Shared.UI.Plot.CursorOverlay;
using TEMImage.Shared.UI.Plot.SkiaHost;

namespace TEMImage.Features.AuxPlot.Presentation.Views;

public partial class AuxiliaryPlotView : UserControl {
    /// <summary>
    /// Runs once, before the first instance is built, so the context menu is registered before any
    /// view uses it.
    /// </summary>
    static AuxiliaryPlotView() {
        AuxPlotContextMenu.EnsureRegistered();
    }

    /// <summary>
    /// Created lazily on the first refresh while attached; disposed and cleared on detach, so the
    /// next attach builds a new one.
    /// </summary>
    private PlotCursorOverlayTarget? _cursorTarget;
    /// <summary>
    /// The view model whose invalidation event this view is subscribed to; null while detached or
    /// when DataContext is another type.
    /// </summary>
    private AuxiliaryPlotViewModel? _cursorViewModel;

    public AuxiliaryPlotView() {
        InitializeComponent();

        // Mouse down only pans with the middle button; the wheel keeps its default binding.
        var controller = new PlotController();
        // Middle is unbound too before being rebound, so PanAt is its only mouse-down action.
        controller.UnbindMouseDown(OxyMouseButton.Left);
        controller.UnbindMouseDown(OxyMouseButton.Right);
        controller.UnbindMouseDown(OxyMouseButton.Middle);
        controller.BindMouseDown(OxyMouseButton.Middle, PlotCommands.PanAt);
        PlotView.Controller = controller;

        PlotView.PointerMoved += OnPlotViewPointerMoved;
        PlotView.PointerExited += OnPlotViewPointerExited;
        PlotView.PlotAreaChanged += OnPlotAreaChanged;
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        AttachCursorViewModel();
        SizeChanged += OnSizeChanged;
        RefreshCursorOverlay();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        SizeChanged -= OnSizeChanged;
        PlotView.PlotAreaChanged -= OnPlotAreaChanged;
        DetachCursorViewModel();
        _cursorTarget?.Dispose();
        _cursorTarget = null;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnDataContextChanged(object? sender, EventArgs e) {
        AttachCursorViewModel();
        RefreshCursorOverlay();
    }

    private void AttachCursorViewModel() {
        // With no visual root, any existing subscription is dropped, so a detached view gets no
        // overlay callbacks.
        if (VisualRoot == null) {
            DetachCursorViewModel();
            return;
        }
        var viewModel = DataContext as AuxiliaryPlotViewModel;
        // Same instance as before: returning here avoids subscribing the handler twice.
        if (ReferenceEquals(_cursorViewModel, viewModel))
            return;
        DetachCursorViewModel();
        _cursorViewModel = viewModel;
        if (_cursorViewModel != null)
            _cursorViewModel.CursorOverlayInvalidated += OnCursorOverlayInvalidated;
    }

    private void DetachCursorViewModel() {
        if (_cursorViewModel == null)
            return;
        _cursorViewModel.CursorOverlayInvalidated -= OnCursorOverlayInvalidated;
        _cursorViewModel = null;
    }

    private void OnCursorOverlayInvalidated() { RefreshCursorOverlay(); }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) {
        RefreshCursorOverlay();
        UpdateAuxPlotTitlePosition();
    }

    private void OnPlotAreaChanged(object? sender, EventArgs e) {
        UpdateAuxPlotTitlePosition();
    }

    private void UpdateAuxPlotTitlePosition() {
        var model = PlotView.ActualModel;
        // Zero height before the first layout would give a meaningless offset.
        if (model == null || Bounds.Height <= 0)
            return;

        var plotArea = model.PlotArea;
        if (plotArea.Height <= 0)
            return;

        // Example: plot area top 20 and bottom 180 give center 100; view height 240 gives center
        // 120; delta −20 moves the title up 20 pixels.
        var plotAreaCenter = (plotArea.Top + plotArea.Bottom) / 2.0;
        var viewCenter = Bounds.Height / 2.0;
        var delta = plotAreaCenter - viewCenter;

        // Slide the vertical title so its center lines up with the plot area center.
        AuxPlotTitlePositioner.RenderTransform = new TranslateTransform(0, delta);
    }

    private void RefreshCursorOverlay() {
        if (VisualRoot == null)
            return;
        _cursorTarget ??= new PlotCursorOverlayTarget(PlotView, CursorOverlay);
        var x = _cursorViewModel?.CursorXPosition;
        // A null x, or no subscribed view model, hides the overlay.
        if (x is double value)
            _cursorTarget.Show(value, _cursorViewModel!.CursorViewportPosition01);
        else
            _cursorTarget.Hide();
    }

    private void OnPlotViewPointerMoved(object? sender, PointerEventArgs e) {
        if (DataContext is not AuxiliaryPlotViewModel viewModel)
            return;
        var plotView = PlotView;
        if (plotView?.ActualModel == null)
            return;
        var point = e.GetPosition(plotView);
        var xAxis = plotView.ActualModel.DefaultXAxis;
        if (xAxis == null)
            return;
        // Maps the pointer's pixel x to a data value on the default x axis.
        var dataX = xAxis.InverseTransform(point.X);
        // Plot-area (viewport) x in 0..1 from the actual screen pointer position.
        var plotArea = plotView.ActualModel.PlotArea;
        double? viewportX = null;
        if (double.IsFinite(plotArea.Left) && double.IsFinite(plotArea.Width) && plotArea.Width > 0) {
            // Example: left 50, width 200, pointer at 150 gives 0.5; pointer at 20 clamps to 0. A
            // non-finite or zero-width area leaves the fraction null.
            viewportX = Math.Clamp((point.X - plotArea.Left) / plotArea.Width, 0.0, 1.0);
        }
        viewModel.BroadcastCursorPosition(dataX, viewportX);
    }

    private void OnPlotViewPointerExited(object? sender, PointerEventArgs e) {
        if (DataContext is not AuxiliaryPlotViewModel viewModel)
            return;
        // Null for both values tells the view model the pointer has left the plot.
        viewModel.BroadcastCursorPosition(null, null);
    }
}
