/*
 * Turns a base64-encoded PNG string into an Avalonia Bitmap for display. An optional data-URI
 * prefix is stripped first. Non-string, empty or whitespace-only values yield null.
 */
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using System;
using System.Globalization;
using System.IO;

namespace MITEVEX.Views.Converters.Authentication
{
    public class StringToBitmapQRCodeConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not string strValue)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(strValue))
            {
                return null;
            }

            // Replace removes the prefix wherever it occurs and leaves a bare base64 string
            // unchanged.
            string base64String = strValue.Replace("data:image/png;base64,", "");

            // Invalid base64 makes FromBase64String throw a FormatException, which this converter
            // does not catch.
            byte[] imageBytes = System.Convert.FromBase64String(base64String);

            using (var stream = new MemoryStream(imageBytes, 0, imageBytes.Length))
            {
                return new Bitmap(stream);
            }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
