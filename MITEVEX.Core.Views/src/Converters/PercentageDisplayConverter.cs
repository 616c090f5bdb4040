using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Shows a fraction as a percentage number and reads it back: 0.015 shows as 1.5, and 1.5
/// entered gives 0.015. Null stays null.
/// </summary>
public sealed class PercentageDisplayConverter : IValueConverter
{
    public static readonly PercentageDisplayConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return null;
        }

        return NumberConversion.TryGetDecimal(value, culture, out var fraction)
            ? NumberConversion.ToTarget(fraction * 100m, targetType)
            : BindingOperations.DoNothing;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return null;
        }

        return NumberConversion.TryGetDecimal(value, culture, out var percentage)
            ? NumberConversion.ToTarget(percentage / 100m, targetType)
            : BindingOperations.DoNothing;
    }
}
