using System.Globalization;
using Avalonia.Data.Converters;
using MITEVEX.Core.Views.Services.Platform;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Shows an image decoded by the platform's image decoder.
/// </summary>
public sealed class DecodedImageConverter : IValueConverter
{
    public static readonly DecodedImageConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as AvaloniaDecodedImage)?.Bitmap;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
