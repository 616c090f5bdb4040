/*
 * Copies a read-only list of view-model DiagramPoint values into an Avalonia Point array, one
 * point per element in the same order, so view code can bind to framework geometry points.
 */
using Avalonia;
using Avalonia.Data.Converters;
using MITEVEX.ViewModels.Models;
using System.Globalization;

namespace MITEVEX.Views.Converters;

public sealed class DiagramPointsConverter : IValueConverter
{
    public static DiagramPointsConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that is not such a list yields null, and an empty list yields an empty array.
        if (value is not System.Collections.Generic.IReadOnlyList<DiagramPoint> diagramPoints)
            return null;

        var converted = new Point[diagramPoints.Count];
        for (var i = 0; i < diagramPoints.Count; i++)
            converted[i] = new Point(diagramPoints[i].X, diagramPoints[i].Y);

        return converted;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
