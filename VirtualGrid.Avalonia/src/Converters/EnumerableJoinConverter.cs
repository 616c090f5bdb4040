/*
 * Turns a bound value into display text, joining sequences with a separator taken from the
 * converter parameter or the default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace VirtualGrid.Avalonia.Converters;

public sealed class EnumerableJoinConverter : IValueConverter
{
    private const string DefaultSeparator = " | ";

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
            return string.Empty;

        // Strings are handled before the IEnumerable check because a string is itself enumerable
        // and would otherwise be joined character by character.
        if (value is string str)
            return str;

        if (value is IEnumerable enumerable)
        {
            var separator = parameter as string ?? DefaultSeparator;
            var items = new List<string>();

            foreach (var item in enumerable)
            {
                // Null items and items whose text is empty or whitespace are dropped, so ["a",
                // null, " ", "b"] becomes "a | b".
                if (item is null)
                    continue;

                var text = item.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                    items.Add(text);
            }

            return items.Count == 0
                ? string.Empty
                : string.Join(separator, items);
        }

        // Any other value uses its own text, with null text mapped to an empty string.
        return value.ToString() ?? string.Empty;
    }

    public object? ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
