using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using OxyPlot;
using TEMImage.Features.DataPlot.Presentation.Infrastructure;
using TEMImage.Features.DataPlot.Presentation.ViewModels;
using TEMImage.Shared.UI.Plot.SkiaHost;

namespace TEMImage.Features.DataPlot.Presentation.Views;

public partial class DataPlotView : UserControl
{
    /// <summary>
    /// Static constructor — ensures the data plot context menu is registered
    /// before the view is first used.
    /// </summary>
    static DataPlotView()
    {
        DataPlotContextMenu.EnsureRegistered();
    }

    public DataPlotView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private SkiaPlotView? _bottomPlot;
    private Grid? _plotsGrid;

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Re-sync the x-axis of both plots whenever the view is attached.
        var shellVm = DataContext as DataPlotShellViewModel;
        shellVm?.DisplayHost?.SyncXAxisNow(true);

        _plotsGrid = this.FindControl<Grid>("PlotsGrid");
        _bottomPlot = this.FindControl<SkiaPlotView>("BottomPlotView");

        if (_bottomPlot is not null)
        {
            _bottomPlot.PlotAreaChanged += OnBottomPlotAreaChanged;
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_bottomPlot is not null)
        {
            // The handler is removed on detach so the plot does not keep this view alive. Both
            // controls are looked up again on the next attach.
            _bottomPlot.PlotAreaChanged -= OnBottomPlotAreaChanged;
            _bottomPlot = null;
        }

        _plotsGrid = null;
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Sizes the last grid row to the space the bottom plot uses below its plot area.
    /// </summary>
    private void OnBottomPlotAreaChanged(object? sender, EventArgs e)
    {
        // Row index 3 must exist, matching the four-row grid in the markup.
        if (_bottomPlot?.ActualModel is not PlotModel model
            || _plotsGrid is not { RowDefinitions.Count: >= 4 })
        {
            return;
        }

        var plotArea = model.PlotArea;
        // The plot area is empty until the model has been measured, and a zero size would give a
        // wrong row height.
        if (plotArea.Width <= 0 || plotArea.Height <= 0)
        {
            return;
        }

        // Resize the bottom row to reserve the space occupied by the x-axis tick labels (below plot area).
        var desiredBottomRowHeight = Math.Max(0, _bottomPlot.Bounds.Height - plotArea.Bottom);
        var bottomRow = _plotsGrid.RowDefinitions[3];
        // The half-pixel tolerance skips sub-pixel changes, so each plot-area change does not
        // force a new layout pass.
        if (Math.Abs(bottomRow.Height.Value - desiredBottomRowHeight) > 0.5)
        {
            bottomRow.Height = new GridLength(desiredBottomRowHeight, GridUnitType.Pixel);
        }
    }
}
