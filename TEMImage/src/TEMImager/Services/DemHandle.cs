using OSGeo.GDAL;

namespace TEMImager.Services;

/// <summary>
/// Progress callback contents for heavy DEM workloads.
/// </summary>
public readonly record struct DemLoadProgress(string Stage, int? Percent = null);

/// <summary>
/// Long-lived DEM handle wrapping GDAL datasets with cached raster statistics.
/// </summary>
public sealed class DemHandle : IDisposable
{
    public int Width { get; init; }
    public int Height { get; init; }

    public double OriginX { get; init; }

    public double OriginY { get; init; }

    public double PixelWidth { get; init; }

    public double PixelHeight { get; init; }

    /// <summary>NoData tag from band when available; compared against samples with a small tolerance.</summary>
    public double? NoDataValue { get; init; }

    public string SpatialRefWkt { get; init; }

    /// <summary>
    /// Stored row-major with a stride of Width: the value at (x, y) sits at index y*Width + x. It
    /// holds raw band values, before scale and offset are applied.
    /// </summary>
    public float[]? RasterData { get; init; }

    /// <summary>Non-null when the DEM was large enough to keep GDAL open for on-demand sampling.</summary>
    public Dataset? Dataset { get; init; }

    /// <summary>
    /// A copy of the six GDAL geotransform coefficients; when it is present, sampling uses it
    /// instead of the origin and pixel-size fields.
    /// </summary>
    public double[]? GeoTransform { get; init; }

    public double? Min { get; init; }

    public double? Max { get; init; }

    public double? Mean { get; init; }

    public double? StdDev { get; init; }

    /// <summary>
    /// Null means identity, meaning a scale of 1 or an offset of 0.
    /// </summary>
    public double? Scale { get; init; }

    public double? Offset { get; init; }

    /// <summary>True when the full grid is held in memory; false when sampling via GDAL on each query.</summary>
    public bool IsFullyLoaded => RasterData != null;

    public void Dispose() => Dataset?.Dispose();
}
