/*
 * Maps a 0..1 fraction to a horizontal pixel offset inside a padded container, as a multi-binding.
 * As a single binding it gives a half-width shift for centring. Missing or non-double inputs fall
 * back to defaults rather than failing. The fraction is not clamped, so values outside 0..1 land
 * outside the padded area.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Globalization;

namespace TEMImage.Features.ModelPlot.Presentation.Utilities;

public class PixelPosConverter : IMultiValueConverter, IValueConverter
{
    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        // Inputs by position are: fraction, container width, start padding, end padding,
        // correction.
        double percentual = values.Count > 0 && values[0] is double ? (double)values[0] : 0;
        double containerWidth = values.Count > 1 && values[1] is double ? (double)values[1] : 0;
        double startPadding = values.Count > 2 && values[2] is double ? (double)values[2] : 0;
        // When no end padding is given it mirrors the start padding, giving symmetric margins.
        double endPadding = values.Count > 3 && values[3] is double ? (double)values[3] : startPadding;
        double correction = values.Count > 4 && values[4] is double ? (double)values[4] : 0;

        // The correction is taken off both paddings, and each is clamped at 0.
        startPadding = Math.Max(0, startPadding - correction);
        endPadding = Math.Max(0, endPadding - correction);

        double availableSpace = Math.Max(0, containerWidth - startPadding - endPadding);

        // For example, fraction 0.5, width 400, paddings 20 and 30 with correction 5 give 15 + 0.5
        // × 360 = 195.
        return startPadding + percentual * availableSpace;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Center the child on the point: move by -ChildWidth/2
        if (parameter is string s && s == "center" && value is double childWidth)
        {
            // Any other parameter or a non-double value falls through to 0.
            return -childWidth / 2.0;
        }

        // Default
        return 0.0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
