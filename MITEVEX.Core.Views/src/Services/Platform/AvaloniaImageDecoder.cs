using Avalonia;
using Avalonia.Media.Imaging;
using MITEVEX.Core.ViewModels.Services.Platform;
using SkiaSharp;

namespace MITEVEX.Core.Views.Services.Platform;

/// <summary>
/// Decodes images into Avalonia bitmaps. The size is read from the header first, so an image over
/// the pixel limit is refused before it is decoded; one wider or taller than the largest
/// dimension is scaled down to it.
/// </summary>
public sealed class AvaloniaImageDecoder : IImageDecoder
{
    public ImageDecodeResult Decode(Stream stream, long maxPixels, int maxDimension)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        buffer.Position = 0;
        using (var codec = SKCodec.Create(buffer))
        {
            if (codec is null)
            {
                return new ImageDecodeResult(ImageDecodeStatus.UnsupportedFormat);
            }

            if ((long)codec.Info.Width * codec.Info.Height > maxPixels)
            {
                return new ImageDecodeResult(ImageDecodeStatus.PixelLimitExceeded);
            }

            buffer.Position = 0;
            var bitmap = codec.Info.Width >= codec.Info.Height
                ? codec.Info.Width > maxDimension ? Bitmap.DecodeToWidth(buffer, maxDimension) : new Bitmap(buffer)
                : codec.Info.Height > maxDimension ? Bitmap.DecodeToHeight(buffer, maxDimension) : new Bitmap(buffer);
            return new ImageDecodeResult(ImageDecodeStatus.Loaded, new AvaloniaDecodedImage(bitmap));
        }
    }
}

/// <summary>
/// A decoded image held as an Avalonia bitmap.
/// </summary>
public sealed class AvaloniaDecodedImage(Bitmap bitmap) : IDecodedImage
{
    public Bitmap Bitmap { get; } = bitmap;

    public void Dispose() => Bitmap.Dispose();
}
