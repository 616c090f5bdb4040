using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace TEMImage.Shared.UI.Plot.CursorOverlay;

/// <summary>
/// The overlay shared by every cursor and selection box of one window: a canvas on the window's
/// overlay layer, above all of its content, placed in owner coordinates.
/// </summary>
public sealed class CursorOverlayWindow : IDisposable
{
    private readonly Window _owner;
    private readonly Canvas _canvas = new() { IsHitTestVisible = false };
    private OverlayLayer? _layer;

    public CursorOverlayWindow(Window owner)
    {
        _owner = owner;
    }

    public bool IsUsable => _layer is not null && _layer.Children.Contains(_canvas) && _owner.IsVisible;

    public CursorVisual AddCursor(object brushResourceKey, double thickness)
    {
        var line = new Line { StrokeThickness = thickness, IsVisible = false, IsHitTestVisible = false };
        line.Bind(Shape.StrokeProperty, new DynamicResourceExtension(brushResourceKey));
        _canvas.Children.Add(line);
        return new CursorVisual(line);
    }

    public SelectionVisual AddSelectionBox(object fillResourceKey, object strokeResourceKey, object borderThicknessResourceKey, object cornerRadiusResourceKey)
    {
        var border = new Border { IsVisible = false, IsHitTestVisible = false };
        border.Bind(Border.BackgroundProperty, new DynamicResourceExtension(fillResourceKey));
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(strokeResourceKey));
        border.Bind(Border.BorderThicknessProperty, new DynamicResourceExtension(borderThicknessResourceKey));
        border.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension(cornerRadiusResourceKey));
        _canvas.Children.Add(border);
        return new SelectionVisual(border);
    }

    public void RemoveCursor(CursorVisual visual) => _canvas.Children.Remove(visual.Line);

    public void RemoveSelectionBox(SelectionVisual visual) => _canvas.Children.Remove(visual.Box);

    /// <summary>False when the window has no overlay layer to draw on.</summary>
    public bool TryShowOverlay()
    {
        _layer = OverlayLayer.GetOverlayLayer(_owner);
        if (_layer is null)
            return false;
        _layer.Children.Add(_canvas);
        SyncBounds();
        return true;
    }

    /// <summary>Keeps the canvas origin on the owner's origin, so owner coordinates draw in place.</summary>
    public void SyncBounds()
    {
        if (_layer is null || _owner.TranslatePoint(default, _layer) is not { } origin)
            return;
        Canvas.SetLeft(_canvas, origin.X);
        Canvas.SetTop(_canvas, origin.Y);
        _canvas.Width = _owner.Bounds.Width;
        _canvas.Height = _owner.Bounds.Height;
    }

    public void Dispose()
    {
        _layer?.Children.Remove(_canvas);
        _layer = null;
        _canvas.Children.Clear();
    }

    public sealed class CursorVisual
    {
        internal CursorVisual(Line line) => Line = line;

        internal Line Line { get; }

        public void SetCursor(Rect ownerPlotArea, double ownerX)
        {
            Line.StartPoint = new Point(ownerX, ownerPlotArea.Top);
            Line.EndPoint = new Point(ownerX, ownerPlotArea.Bottom);
            Line.IsVisible = true;
        }

        public void Hide() => Line.IsVisible = false;
    }

    public sealed class SelectionVisual
    {
        internal SelectionVisual(Border box) => Box = box;

        internal Border Box { get; }

        public void SetBox(Rect ownerBounds)
        {
            Canvas.SetLeft(Box, ownerBounds.X);
            Canvas.SetTop(Box, ownerBounds.Y);
            Box.Width = ownerBounds.Width;
            Box.Height = ownerBounds.Height;
            Box.IsVisible = ownerBounds.Width >= 1 && ownerBounds.Height >= 1;
        }

        public void Hide() => Box.IsVisible = false;
    }
}
