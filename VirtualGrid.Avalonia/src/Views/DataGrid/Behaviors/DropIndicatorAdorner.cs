using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

/// <summary>
/// Представляет визуальный элемент индикатора вставки, размещаемый в адорнер-слое.
/// </summary>
public sealed class DropIndicatorAdorner : Control
{
    /// <summary>
    /// Определяет <see cref="OffsetProperty"/> свойство.
    /// </summary>
    public static readonly StyledProperty<double> OffsetProperty =
        AvaloniaProperty.Register<DropIndicatorAdorner, double>(nameof(Offset));

    /// <summary>
    /// Определяет <see cref="OrientationProperty"/> свойство.
    /// </summary>
    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<DropIndicatorAdorner, Orientation>(nameof(Orientation));

    /// <summary>
    /// Определяет <see cref="StrokeProperty"/> свойство.
    /// </summary>
    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<DropIndicatorAdorner, IBrush?>(nameof(Stroke));

    /// <summary>
    /// Определяет <see cref="StrokeThicknessProperty"/> свойство.
    /// </summary>
    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<DropIndicatorAdorner, double>(nameof(StrokeThickness), 2d);

    /// <summary>
    /// Получает или задает координату линии индикатора вдоль оси перетаскивания.
    /// </summary>
    public double Offset
    {
        get => GetValue(OffsetProperty);
        set => SetValue(OffsetProperty, value);
    }

    /// <summary>
    /// Получает или задает ориентацию линии индикатора.
    /// </summary>
    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>
    /// Получает или задает кисть линии индикатора.
    /// </summary>
    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    /// <summary>
    /// Получает или задает толщину линии индикатора.
    /// </summary>
    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    /// <summary>
    /// Рисует линию индикатора в адорнер-слое.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        /* Проверяет видимость адорнера и рисует прямую линию в текущих координатах индикатора. */
        base.Render(context);

        if (!IsVisible)
        {
            return;
        }

        // Nothing is drawn without a brush or with a zero or negative thickness.
        if (Stroke == null || StrokeThickness <= 0)
        {
            return;
        }

        // The offset is clamped to the adorner's own size, so a target beyond the edge draws on
        // the edge. An Offset of 500 with a width of 300 draws at 300.
        var offset = Math.Clamp(Offset, 0, Bounds.Width);
        var perpendicularOffset = Math.Clamp(Offset, 0, Bounds.Height);

        // Horizontal orientation draws a vertical line at X=offset, and vertical orientation draws
        // a horizontal line at Y=offset. Both ends are inset by 2.
        var startPoint = Orientation == Orientation.Horizontal
            ? new Point(offset, 2)
            : new Point(2, perpendicularOffset);

        var endPoint = Orientation == Orientation.Horizontal
            ? new Point(offset, Bounds.Height - 2)
            : new Point(Bounds.Width - 2, perpendicularOffset);

        var pen = new Pen(
            Stroke,
            StrokeThickness);

        context.DrawLine(pen, startPoint, endPoint);
    }
}
