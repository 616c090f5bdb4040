/*
 * Turns a solid-color brush into a new brush of the same color at 0.45 opacity; any other input,
 * such as a gradient brush or null, yields a transparent brush.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System.Globalization;

namespace MITEVEX.Views.Converters;
public class BrushToSemiTransparentBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is ISolidColorBrush brush)
            return new SolidColorBrush(brush.Color, 0.45);

        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
