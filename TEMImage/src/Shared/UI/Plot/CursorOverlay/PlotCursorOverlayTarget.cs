using System;
using Avalonia;
using Avalonia.Threading;
using TEMImage.Shared.UI.Plot.SkiaHost;

namespace TEMImage.Shared.UI.Plot.CursorOverlay;

/// <summary>
/// Draws the linked cursor of one plot as a vertical line on the plot's overlay. The line sits at
/// the data x on the plot's x-axis; a plot whose axis does not hold that x takes the pointer's
/// share of the plot width instead, when the source plot gave one.
/// </summary>
public sealed class PlotCursorOverlayTarget : IDisposable
{
    private readonly SkiaPlotView _plotView;
    private readonly PlotSelectionOverlay _overlay;
    private double? _x;
    private double? _viewportPosition01;
    private bool _refreshPosted;

    public PlotCursorOverlayTarget(SkiaPlotView plotView, PlotSelectionOverlay overlay)
    {
        _plotView = plotView;
        _overlay = overlay;
    }

    public void Show(double x, double? viewportPosition01)
    {
        _x = x;
        _viewportPosition01 = viewportPosition01;
        Refresh();
    }

    public void Hide()
    {
        _x = null;
        _viewportPosition01 = null;
        _overlay.ClearVerticalLine();
    }

    /// <summary>Redraws the line at the stored position, for new bounds, zoom or model.</summary>
    public void Refresh()
    {
        if (_x is not { } x || _plotView.ActualModel?.DefaultXAxis is not { } axis)
        {
            _overlay.ClearVerticalLine();
            return;
        }

        var area = _plotView.ActualModel.PlotArea;
        double screenX = axis.Transform(x);
        if (!double.IsFinite(screenX) || screenX < area.Left || screenX > area.Right)
        {
            if (_viewportPosition01 is not { } share)
            {
                _overlay.ClearVerticalLine();
                return;
            }
            screenX = area.Left + share * area.Width;
        }

        var top = _plotView.TranslatePoint(new Point(screenX, area.Top), _overlay);
        var bottom = _plotView.TranslatePoint(new Point(screenX, area.Bottom), _overlay);
        if (top is null || bottom is null)
        {
            _overlay.ClearVerticalLine();
            return;
        }
        _overlay.DrawVerticalLine(top.Value.X, top.Value.Y, bottom.Value.Y);
    }

    /// <summary>Refreshes once after the plot has rendered, however many updates arrive first.</summary>
    public void RefreshDeferred()
    {
        if (_refreshPosted)
            return;
        _refreshPosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            _refreshPosted = false;
            Refresh();
        }, DispatcherPriority.Render);
    }

    public void Dispose() => Hide();
}
