/*
 * One-way Avalonia binding converter that yields true when the value is not a string, or is null,
 * empty or whitespace; ConvertBack throws.
 */
using Avalonia.Data.Converters;
using System.Globalization;

namespace TEMImage.Features.ModelPlot.Presentation.Utilities;

public class HasNoTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
