using System.Globalization;
using Avalonia.Data.Converters;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// True when every bound value is true; a value still unset or not a bool counts as false.
/// </summary>
public sealed class AllTrue : IMultiValueConverter
{
    public static readonly AllTrue Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count > 0 && values.All(value => value is true);
}
