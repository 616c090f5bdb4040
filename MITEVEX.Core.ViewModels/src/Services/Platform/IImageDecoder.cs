/*
 * Decodes an image stream within a pixel-count limit and a per-dimension limit; the status enum
 * names the outcomes.
 */
using System.IO;

namespace MITEVEX.Core.ViewModels.Services.Platform;

public enum ImageDecodeStatus
{
    Loaded,
    UnsupportedFormat,
    PixelLimitExceeded
}

public interface IImageDecoder
{
    ImageDecodeResult Decode(Stream stream, long maxPixels, int maxDimension);
}
