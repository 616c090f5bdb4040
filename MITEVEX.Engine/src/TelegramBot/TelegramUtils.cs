/*
 * Turns numbers into display text according to a TelegramFormatting choice. The currency overloads
 * format the absolute value and then put the minus sign before the currency symbol.
 */
using MITEVEX.Core.Utilities;
using System;

namespace MITEVEX.Engine.TelegramBot;

public static class TelegramUtils
{
    internal static string FormatCurrency(
        decimal? value,
        string currencySymbol,
        TelegramFormatting selectedFormat)
    {
        if (value == null)
            return "—";

        // Worked example: -1234.5 with symbol "$" and TwoDecimals formats 1234.5 as "1,234.50" in
        // a comma-grouping culture and returns "-$1,234.50". A format that yields null shows "—".
        return FormatCurrency(value.Value, currencySymbol, (absoluteValue) =>
        {
            return FormatValue(absoluteValue, selectedFormat)?.ToString() ?? "—";
        });
    }

    internal static string FormatCurrency(
    decimal value,
    string currencySymbol,
    Func<decimal, string> formatAbsoluteValue)
    {
        string formatted = formatAbsoluteValue(Math.Abs(value));

        if (value >= 0)
            return $"{currencySymbol}{formatted}";

        return $"-{currencySymbol}{formatted}";
    }

    internal static object? FormatValue(object? displayValue, TelegramFormatting selectedFormat)
    {
        if (displayValue == null) { return null; }

        decimal originalValue;
        // Decimals are used directly, and other values are parsed from their ToString text.
        // Anything that cannot be parsed is returned unchanged, as is every value under None or an
        // unknown format.
        if (displayValue is decimal dec)
        {
            originalValue = dec;
        }
        else if (!decimal.TryParse(displayValue.ToString(), out originalValue))
        {
            return displayValue; // non-numeric value
        }

        return selectedFormat switch
        {
            TelegramFormatting.None => displayValue,
            TelegramFormatting.Magnitude => FormatMagnitude(originalValue),
            TelegramFormatting.TwoDecimals => originalValue.ToString("N2"),
            TelegramFormatting.Abbreviated => NumberUtils.AbbreviateNumber(originalValue, 2, true),
            TelegramFormatting.RemoveTrailingZeros => NumberUtils.ToNiceNumber(originalValue),
            _ => displayValue
        };
    }

    /// <summary>
    /// Rounds with NumberUtils, then shows exactly as many decimals as the rounded value has, with
    /// group separators from the current culture.
    /// </summary>
    private static string FormatMagnitude(decimal value)
    {
        decimal rounded = NumberUtils.RoundDecimalForDisplay(value);
        int decimalPlaces = NumberUtils.GetDecimals(rounded, false);
        string format = $"N{decimalPlaces}";
        return rounded.ToString(format);
    }
}
