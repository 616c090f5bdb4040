/*
 * Maps a ListSortDirection to the application resource named iconSort followed by the direction,
 * or UnsetValue when there is none.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace VirtualGrid.Avalonia.Converters;

public class SortIconConverter : IValueConverter
{
    public static SortIconConverter Instance { get; } = new SortIconConverter();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var retValue = AvaloniaProperty.UnsetValue;
        if (value is ListSortDirection direction && Application.Current is not null)
        {
            // Example: ListSortDirection.Descending looks up "iconSortDescending"; the resource is
            // returned unwrapped.
            if (Application.Current.TryGetResource($"iconSort{direction}", out object? icon))
            {
                return icon;
            }
        }

        return retValue;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return AvaloniaProperty.UnsetValue;
    }
}
