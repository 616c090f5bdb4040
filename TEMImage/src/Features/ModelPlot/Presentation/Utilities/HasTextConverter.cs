/*
 * One-way Avalonia binding converter that yields true only for a string with non-whitespace
 * characters; null or non-string values give false.
 */
using Avalonia.Data.Converters;
using System.Globalization;

namespace TEMImage.Features.ModelPlot.Presentation.Utilities;

public class HasTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !string.IsNullOrWhiteSpace(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
