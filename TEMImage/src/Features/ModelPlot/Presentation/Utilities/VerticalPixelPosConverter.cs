/*
 * Maps a 0..1 fraction to a vertical pixel offset in a padded container, inverted so that 0 sits
 * at the bottom and 1 at the top. As a single binding it gives a half-height shift for centring.
 * Unlike the horizontal version, it takes no correction input.
 */
using Avalonia.Data.Converters;

namespace TEMImage.Features.ModelPlot.Presentation.Utilities;

public class VerticalPixelPosConverter : IMultiValueConverter, IValueConverter
{
    public object Convert(IList<object> values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        double percentual = (values.Count > 0 && values[0] is double) ? (double)values[0] : 0;
        double containerHeight = (values.Count > 1 && values[1] is double) ? (double)values[1] : 0;
        double startPadding = (values.Count > 2 && values[2] is double) ? (double)values[2] : 0;
        double endPadding = (values.Count > 3 && values[3] is double) ? (double)values[3] : startPadding;

        // Negative paddings are clamped to 0; a missing end padding copies the start padding.
        startPadding = Math.Max(0, startPadding);
        endPadding = Math.Max(0, endPadding);

        double availableSpace = Math.Max(0, containerHeight - startPadding - endPadding);

        // For example, fraction 0.25, height 300 and padding 10 on each side give 10 + 0.75 × 280
        // = 220.
        return startPadding + (1.0 - percentual) * availableSpace;
    }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Center the child on the point: move by -ChildHeight/2
        if (parameter is string s && s == "center" && value is double childHeight)
        {
            // Only the parameter "center" with a double height shifts; anything else returns 0.
            return -childHeight / 2.0;
        }

        // Default
        return 0.0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
