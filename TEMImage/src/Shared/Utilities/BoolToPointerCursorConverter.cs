/*
 * Picks a pointer cursor from a bound value. Only a boxed true yields True, a hand cursor by
 * default; every other value, null and non-bool included, yields False, an arrow by default.
 * Converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Input;

namespace TEMImage.Shared.Utilities;

public sealed class BoolToPointerCursorConverter : IValueConverter
{
    public Cursor True { get; set; } = new(StandardCursorType.Hand);

    public Cursor False { get; set; } = new(StandardCursorType.Arrow);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not true)
        {
            return False;
        }

        return True;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
