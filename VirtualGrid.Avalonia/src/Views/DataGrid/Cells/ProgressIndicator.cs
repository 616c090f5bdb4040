using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VirtualGrid.Avalonia.Views.DataGrid.Cells;

/// <summary>
/// A bar filled from the left to Value percent (0 to 100) of its width.
/// </summary>
public class ProgressIndicator : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<ProgressIndicator, double>(nameof(Value));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<ProgressIndicator, IBrush?>(nameof(Fill), Brushes.SteelBlue);

    static ProgressIndicator()
    {
        AffectsRender<ProgressIndicator>(ValueProperty, FillProperty);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var fraction = Math.Clamp(Value / 100d, 0d, 1d);
        if (Fill is { } fill && fraction > 0)
            context.FillRectangle(fill, new Rect(0, 0, Bounds.Width * fraction, Bounds.Height));
    }
}
