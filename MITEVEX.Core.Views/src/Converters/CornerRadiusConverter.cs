using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Keeps only the corners the parameter marks with '1', in the order top-left, top-right,
/// bottom-right, bottom-left: "1001" rounds the left side only. The value is a CornerRadius or a
/// number.
/// </summary>
public sealed class CornerRadiusConverter : IValueConverter
{
    public static readonly CornerRadiusConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var radius = value switch
        {
            CornerRadius cornerRadius => cornerRadius,
            _ when NumberConversion.TryGetDecimal(value, culture, out var uniform) => new CornerRadius((double)uniform),
            _ => default,
        };

        var mask = (parameter?.ToString() ?? "1111").PadRight(4, '0');
        return new CornerRadius(
            mask[0] == '1' ? radius.TopLeft : 0,
            mask[1] == '1' ? radius.TopRight : 0,
            mask[2] == '1' ? radius.BottomRight : 0,
            mask[3] == '1' ? radius.BottomLeft : 0);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
