using System.Globalization;
using Avalonia.Data.Converters;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Compares the bound number with the converter parameter. A value or parameter that is not a
/// number compares as unequal, and is neither bigger nor smaller.
/// </summary>
public sealed class NumberComparisonConverter : IValueConverter
{
    public static readonly NumberComparisonConverter IsBigger = new(comparison => comparison > 0);
    public static readonly NumberComparisonConverter IsSmaller = new(comparison => comparison < 0);
    public static readonly NumberComparisonConverter IsEqual = new(comparison => comparison == 0);
    public static readonly NumberComparisonConverter IsNotEqual = new(comparison => comparison != 0, whenNotNumbers: true);

    private readonly Func<int, bool> _test;
    private readonly bool _whenNotNumbers;

    private NumberComparisonConverter(Func<int, bool> test, bool whenNotNumbers = false)
    {
        _test = test;
        _whenNotNumbers = whenNotNumbers;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!NumberConversion.TryGetDecimal(value, culture, out var number) ||
            !NumberConversion.TryGetDecimal(parameter, CultureInfo.InvariantCulture, out var other))
        {
            return _whenNotNumbers;
        }

        return _test(number.CompareTo(other));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
