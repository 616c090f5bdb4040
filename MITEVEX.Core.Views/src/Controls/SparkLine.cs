using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using MITEVEX.Core.Views.Converters;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// A small line chart of <see cref="Values"/> across the control's width. The values are numbers,
/// or tuples whose last item is the number (such as (time, value)). With
/// <see cref="UseZeroAsBase"/> the vertical scale always includes zero. A disabled spark line is
/// drawn dimmed.
/// </summary>
public class SparkLine : Control
{
    public static readonly StyledProperty<IEnumerable?> ValuesProperty =
        AvaloniaProperty.Register<SparkLine, IEnumerable?>(nameof(Values));

    public static readonly StyledProperty<bool> UseZeroAsBaseProperty =
        AvaloniaProperty.Register<SparkLine, bool>(nameof(UseZeroAsBase));

    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<SparkLine, IBrush?>(nameof(Stroke), Brushes.DodgerBlue);

    static SparkLine()
    {
        AffectsRender<SparkLine>(ValuesProperty, UseZeroAsBaseProperty, StrokeProperty, IsEnabledProperty);
        MinHeightProperty.OverrideDefaultValue<SparkLine>(16);
    }

    public IEnumerable? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public bool UseZeroAsBase
    {
        get => GetValue(UseZeroAsBaseProperty);
        set => SetValue(UseZeroAsBaseProperty, value);
    }

    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    /// <summary>
    /// The points of the line in a box of the given size; fewer than two values give none.
    /// </summary>
    public static IReadOnlyList<Point> Layout(IEnumerable? values, bool useZeroAsBase, Size size)
    {
        var numbers = new List<double>();
        foreach (var item in values ?? Array.Empty<object>())
        {
            var value = item is ITuple { Length: > 0 } tuple ? tuple[tuple.Length - 1] : item;
            if (NumberConversion.TryGetDecimal(value, CultureInfo.InvariantCulture, out var number))
            {
                numbers.Add((double)number);
            }
        }

        if (numbers.Count < 2)
        {
            return [];
        }

        var min = useZeroAsBase ? Math.Min(0, numbers.Min()) : numbers.Min();
        var max = useZeroAsBase ? Math.Max(0, numbers.Max()) : numbers.Max();
        var range = max - min;
        return numbers.Select((number, i) => new Point(
                i * size.Width / (numbers.Count - 1),
                range == 0 ? size.Height / 2 : size.Height - (number - min) / range * size.Height))
            .ToList();
    }

    public override void Render(DrawingContext context)
    {
        var points = Layout(Values, UseZeroAsBase, Bounds.Size);
        if (points.Count < 2)
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (var stream = geometry.Open())
        {
            stream.BeginFigure(points[0], false);
            foreach (var point in points.Skip(1))
            {
                stream.LineTo(point);
            }

            stream.EndFigure(false);
        }

        using (context.PushOpacity(IsEffectivelyEnabled ? 1 : 0.4))
        {
            context.DrawGeometry(null, new Pen(Stroke, 1.5), geometry);
        }
    }
}
