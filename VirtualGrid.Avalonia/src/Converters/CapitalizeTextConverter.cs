/*
 * Upper-cases bound strings through one shared instance; any non-string value yields UnsetValue so
 * the target falls back to its default.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace VirtualGrid.Avalonia.Converters;

public class CapitalizeTextConverter : IValueConverter
{
    private CapitalizeTextConverter()
    {
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string stringValue)
        {
            // The parameterless ToUpper uses the thread's current culture, not the culture
            // argument.
            return stringValue.ToUpper();
        }

        return AvaloniaProperty.UnsetValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();

    public static IValueConverter Instance { get; } = new CapitalizeTextConverter();
}
