namespace TEMImage.Shared.Contracts.Map;

/// <summary>
/// Transport-safe, store-agnostic image layer used by the UI.
/// (No GDAL/PROJ/rio-cogeo types cross this boundary.)
/// </summary>
public sealed record MapRasterLayerDto(
    long Id,
    string Name,
    byte[] ImageBytes,
    string ContentType,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    float Opacity = 1.0f);
