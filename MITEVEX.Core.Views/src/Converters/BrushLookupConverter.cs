using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Picks the brush of the item whose key equals the bound value; no match gives null.
/// </summary>
public class BrushLookupConverter : IValueConverter
{
    public List<BrushlookupItem> BrushLookupItems { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BrushLookupItems.FirstOrDefault(item => Equals(item.Key, value))?.Brush;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public class BrushlookupItem
{
    public object? Key { get; set; }
    public IBrush? Brush { get; set; }
}
