using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TEMImage.Shared.UI.Converters;

/// <summary>Between a double and the nullable decimal of a NumericUpDown; an empty box leaves the source unchanged.</summary>
public sealed class DoubleToNullableDecimalConverter : IValueConverter
{
    public static readonly DoubleToNullableDecimalConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is double number && double.IsFinite(number) ? (decimal?)number : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is decimal number ? (double)number : BindingOperations.DoNothing;
}
