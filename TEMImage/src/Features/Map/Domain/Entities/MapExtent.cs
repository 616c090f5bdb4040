namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// Bounding box (in EPSG:4326) of a data extent. Plain immutable record to avoid
/// dragging the heavy NetTopologySuite geometry around into ViewModels.
/// </summary>
public sealed record MapExtent(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// Width and Height are plain differences, so an extent with MinX 10 and MaxX 12.5 gives Width
    /// 2.5; swapped bounds give a negative value.
    /// </summary>
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
}
