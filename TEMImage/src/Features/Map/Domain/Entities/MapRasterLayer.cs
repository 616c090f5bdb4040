namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// A user-added raster layer rendered on the map as a single PNG draped over a
/// geographic bounding box. Transparency is carried by the PNG's alpha channel.
/// </summary>
public sealed record MapRasterLayer(long Id, string Name, byte[] PngBytes, MapExtent Extent, float Opacity = 1f);
