/*
 * Makes OptionTypeConverter a partial IValueConverter whose ConvertBack always throws, so bindings
 * through it cannot write back.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using VirtualGrid.Avalonia.ViewModels.Common;

namespace VirtualGrid.Avalonia.Converters;

public partial class OptionTypeConverter : IValueConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
