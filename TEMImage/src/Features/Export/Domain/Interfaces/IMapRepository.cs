/*
 * Supplies map tiles as SkiaSharp bitmaps, addressed by three integers x, y and z.
 */
using SkiaSharp;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IMapRepository
{
    Task<SKBitmap> GetTile(int x, int y, int z);
}
