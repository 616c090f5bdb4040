/*
 * Formats a number from a MultiBinding as a percentage. The first value is converted to decimal
 * and the second gives the decimal count. Bad or missing input degrades gracefully: too few values
 * or an unset value give null, a non-numeric value gives its own text, and an unusable count falls
 * back to 2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace VirtualGrid.Avalonia.Converters;

/// <summary>
/// MultiBinding converter: values[0] = numeric value (0–1), values[1] = optional decimal count (0–5, default 2).
/// Output: percentage with <c>P0</c>–<c>P5</c>, e.g. <c>0.5, 2</c> → <c>50.00%</c>.
/// </summary>
public class PercentageFormatterConverter : IMultiValueConverter
{
    public static PercentageFormatterConverter Instance { get; } = new PercentageFormatterConverter();

    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        // Both inputs must be present before formatting; the count may still be null or unset.
        if (values.Count < 2)
            return null;

        var raw = values[0];
        if (raw == null || raw == AvaloniaProperty.UnsetValue)
            return null;

        decimal value;
        try
        {
            // Conversion uses the binding culture, so a string such as "0,5" parses as one half
            // under a comma-decimal culture.
            value = System.Convert.ToDecimal(raw, culture);
        }
        catch
        {
            return raw.ToString();
        }

        var decimals = 2;
        // A boxed int is taken directly; other types go through Convert.ToInt32.
        if (values[1] is int i)
            decimals = i;
        else if (values[1] != null && values[1] != AvaloniaProperty.UnsetValue)
        {
            try
            {
                decimals = System.Convert.ToInt32(values[1], culture);
            }
            catch
            {
                decimals = 2;
            }
        }

        // Example: a count of 7 becomes 5 and -1 becomes 0, keeping the specifier within P0–P5.
        decimals = Math.Max(0, Math.Min(5, decimals));
        return value.ToString("P" + decimals, culture);
    }
}
