/*
 * Renders a bound string as a QR code bitmap. QRCoder encodes it at error correction level Q and
 * draws a PNG at 20 pixels per module, then Avalonia decodes those bytes into a Bitmap.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using QRCoder;
using System.Globalization;


namespace MITEVEX.Views.Converters;

public class StringToQRCodeConverter : IValueConverter
{
    public static StringToQRCodeConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-string input, including null, returns DoNothing, so the target keeps its current
        // image.
        if (value is not string address)
            return BindingOperations.DoNothing;

        var qrGenerator = new QRCodeGenerator();
        var qrCodeData = qrGenerator.CreateQrCode(address, QRCodeGenerator.ECCLevel.Q);
        var qrCode = new PngByteQRCode(qrCodeData);
        var bytes = qrCode.GetGraphic(20);

        MemoryStream memoryStream = new(bytes);
        return new Bitmap(memoryStream);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
