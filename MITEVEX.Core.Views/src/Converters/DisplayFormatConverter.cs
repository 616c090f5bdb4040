using System.Globalization;
using System.Text;
using Avalonia.Data.Converters;
using VirtualGrid.Avalonia.Utils;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Display formats for numbers and identifiers. Values that are not numbers pass through the
/// number formats unchanged; null gives an empty text.
/// </summary>
public static class DisplayFormatConverter
{
    /// <summary>
    /// Group separators and only the digits the value has: 1234.5000 gives "1,234.5".
    /// </summary>
    public static readonly IValueConverter ToNiceNumber = new FuncValueConverter<object?, object?>(
        value => FormatNumber(value, number => NumberUtils.ToNiceNumber(number)));

    /// <summary>
    /// Rounds to the places that suit the size: 8 below 0.0001, 4 below 1, 2 below 1000, else 0.
    /// </summary>
    public static readonly IValueConverter RoundDecimalForDisplay = new FuncValueConverter<object?, object?>(
        value => FormatNumber(value, number => NumberUtils.ToNiceNumber(NumberUtils.RoundDecimalForDisplay(number))));

    /// <summary>
    /// Thousands, millions, billions and trillions as K, M, B and T with two places: 1234567 gives
    /// "1.23M".
    /// </summary>
    public static readonly IValueConverter AbbreviateDecimal = new FuncValueConverter<object?, object?>(
        value => FormatNumber(value, number => NumberUtils.AbbreviateNumber(number)));

    /// <summary>
    /// "LimitOrder" gives "Limit Order"; runs of capitals stay together, so "TWAPOrder" gives
    /// "TWAP Order".
    /// </summary>
    public static readonly IValueConverter SplitStringOnCaptialLetters = new FuncValueConverter<object?, string?>(
        value => value is null ? null : SplitOnCapitals(value.ToString()!));

    private static object? FormatNumber(object? value, Func<decimal, string> format)
    {
        if (value is null)
        {
            return string.Empty;
        }

        return NumberConversion.TryGetDecimal(value, CultureInfo.CurrentCulture, out var number) ? format(number) : value;
    }

    internal static string SplitOnCapitals(string text)
    {
        var builder = new StringBuilder(text.Length + 8);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (i > 0 && char.IsUpper(c) && text[i - 1] != ' ')
            {
                var previousIsLower = char.IsLower(text[i - 1]) || char.IsDigit(text[i - 1]);
                var endsCapitalRun = char.IsUpper(text[i - 1]) && i + 1 < text.Length && char.IsLower(text[i + 1]);
                if (previousIsLower || endsCapitalRun)
                {
                    builder.Append(' ');
                }
            }

            builder.Append(c);
        }

        return builder.ToString();
    }
}
