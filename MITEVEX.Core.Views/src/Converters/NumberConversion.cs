using System.Globalization;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Reads any numeric value, or numeric text, as a decimal for the number converters.
/// </summary>
internal static class NumberConversion
{
    public static bool TryGetDecimal(object? value, CultureInfo culture, out decimal result)
    {
        result = 0;
        switch (value)
        {
            case null:
                return false;
            case decimal d:
                result = d;
                return true;
            case double or float:
                var dbl = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(dbl) || double.IsInfinity(dbl) || Math.Abs(dbl) > (double)decimal.MaxValue)
                {
                    return false;
                }

                result = (decimal)dbl;
                return true;
            case string s:
                return decimal.TryParse(s, NumberStyles.Number, culture, out result);
            case IConvertible convertible when value.GetType().IsPrimitive:
                result = convertible.ToDecimal(CultureInfo.InvariantCulture);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Gives the decimal back as the target type when that is another numeric type.
    /// </summary>
    public static object? ToTarget(decimal value, Type targetType)
    {
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (type == typeof(decimal) || type == typeof(object))
        {
            return value;
        }

        if (type == typeof(string))
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }

        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}
