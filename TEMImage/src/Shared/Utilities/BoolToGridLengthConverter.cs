/*
 * Maps a bound value to one of two settable grid lengths. Only a boxed true gives True, star
 * sizing by default; anything else, including null or a non-bool, gives False, auto by default.
 * Converting back throws NotSupportedException.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace TEMImage.Shared.Utilities;

public sealed class BoolToGridLengthConverter : IValueConverter
{
    public GridLength True { get; set; } = GridLength.Star;
    public GridLength False { get; set; } = GridLength.Auto;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? True : False;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
