using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Maps true, false and null (or anything not a bool) to the values set on it.
/// </summary>
public class BoolToValueConverter<T> : IValueConverter
{
    public T? TrueValue { get; set; }
    public T? FalseValue { get; set; }
    public T? NullValue { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        true => TrueValue,
        false => FalseValue,
        _ => NullValue,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public class BoolToStringConverter : BoolToValueConverter<string>;

public class BoolToBrushConverter : BoolToValueConverter<IBrush>;
