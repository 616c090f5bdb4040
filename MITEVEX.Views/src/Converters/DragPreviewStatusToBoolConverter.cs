/*
 * Returns true when the bound value is the object held in the settable TrueValue property.
 */
using Avalonia.Data.Converters;
using System.Globalization;

namespace MITEVEX.Views.Converters;

public class DragPreviewStatusToBoolConverter : IValueConverter
{
    public object? TrueValue { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Object == compares references, not values, so a separate but equal boxed value gives
        // false.
        return value == TrueValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
} 
