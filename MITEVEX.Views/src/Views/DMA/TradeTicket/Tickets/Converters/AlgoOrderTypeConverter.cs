/*
 * Turns time-slice and POV algo order-type enum values into the display labels "Taker", "Maker" or
 * "Mix" for one-way Avalonia bindings. The generic argument fixes which enum a converter accepts,
 * and the two subclasses each expose a shared instance for markup to reference.
 */
using System;
using Avalonia;
using Avalonia.Data.Converters;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets.Converters;
public class AlgoOrderTypeConverter<T> : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, global::System.Globalization.CultureInfo culture)
    {
        // A value is only labelled when its enum matches T. A POV value passed to the time-slice
        // converter therefore gets UnsetValue, even though the labels are the same.
        if (typeof(T) == typeof(TimeSliceOrderTypes) && value is TimeSliceOrderTypes tsVal)
        {
            return tsVal switch
            {
                TimeSliceOrderTypes.Taker => "Taker",
                TimeSliceOrderTypes.Maker => "Maker",
                TimeSliceOrderTypes.Mix => "Mix",
                _ => AvaloniaProperty.UnsetValue
            };
        }

        if (typeof(T) == typeof(POVOrderTypes) && value is POVOrderTypes povVal)
        {
            return povVal switch
            {
                POVOrderTypes.Taker => "Taker",
                POVOrderTypes.Maker => "Maker",
                POVOrderTypes.Mix => "Mix",
                _ => AvaloniaProperty.UnsetValue
            };
        }

        // Null, other types and a mismatched enum all end here, so the binding falls back to its
        // default instead of showing text.
        return AvaloniaProperty.UnsetValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, global::System.Globalization.CultureInfo culture)
    {
        // Editing back to the enum is not supported, so bindings using this converter must stay
        // one-way.
        throw new NotSupportedException();
    }
}

public class TimeSliceOrderTypeConverter : AlgoOrderTypeConverter<TimeSliceOrderTypes>
{
    public static TimeSliceOrderTypeConverter Instance { get; } = new();
}

public class POVOrderTypeConverter : AlgoOrderTypeConverter<POVOrderTypes>
{
    public static POVOrderTypeConverter Instance { get; } = new();
}
