/*
 * Scales a decimal quantity by a double ratio for a multi-binding and returns a double.
 */
using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets.Converters
{
    public class ScaleDepthConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            // The order of values is fixed: index 0 is the ratio and index 1 is the quantity.
            if (values == null || values.Count != 2)
            {
                return AvaloniaProperty.UnsetValue;
            }

            double ratio;
            decimal quantity;

            // The type check needs an exact boxed double, so an int or float ratio yields
            // UnsetValue.
            if (values[0] is double d)
            {
                ratio = d;
            }
            else
            {
                return AvaloniaProperty.UnsetValue;
            }

            if (values[1] is decimal dec)
            {
                quantity = dec;
            }
            else
            {
                return AvaloniaProperty.UnsetValue;
            }

            // For example, a ratio of 0.5 and a quantity of 200m give 100.0. The decimal is cast
            // to double before multiplying.
            return ratio * (double)quantity;
        }

       public static ScaleDepthConverter Instance = new();
    }
}
