using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// True sizes a grid row to its content; false collapses it to zero.
/// </summary>
public sealed class BoolToGridRowHeightConverter : IValueConverter
{
    public static readonly BoolToGridRowHeightConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? GridLength.Auto : new GridLength(0);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
