using System;
using System.Globalization;
using Avalonia.Controls;
using VirtualGrid.Avalonia.ViewModels.Common;

namespace VirtualGrid.Avalonia.Converters;

public partial class OptionTypeConverter
{
    /// <summary>
    /// Maps a menu item's option type to the toggle a MenuItem shows: Multiple a check box, Single a
    /// radio button, anything else none.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch
        {
            OptionType.Multiple => MenuItemToggleType.CheckBox,
            OptionType.Single => MenuItemToggleType.Radio,
            _ => MenuItemToggleType.None,
        };
}
