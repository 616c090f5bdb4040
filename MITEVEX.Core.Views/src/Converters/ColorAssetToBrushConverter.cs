using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using MITEVEX.Core.ViewModels.ViewModels.Charts;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Paints a chart's <see cref="ColorAsset"/> as a solid brush.
/// </summary>
public class ColorAssetToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is ColorAsset color ? new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
