using TEMImage.Features.DigitalElevationModel.Domain.Entities;

namespace TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

/// <summary>
///     An open elevation raster. A GDAL dataset sits behind it for the whole of this
///     object's life, so it must be disposed when no longer needed.
/// </summary>
public interface IDemRaster : IDisposable
{
    /// <summary>The raster's own description.</summary>
    DemRasterInfo Info { get; }

    /// <summary>
    ///     Applies the project system to a raster that declares none: the value is taken
    ///     as written, never transformed. A no-op when a system is already known.
    /// </summary>
    /// <param name="definition">An OGC name or WKT the converter recognises.</param>
    /// <param name="assumed">Marks a project-zone fill, which is logged as a warning.</param>
    void SetCoordinateSystem(string definition, bool assumed = false);

    /// <summary>
    ///     The bounding box the raster spans, measured in the given system.
    /// </summary>
    CoordinateExtent ExtentIn(int epsg);

    /// <summary>
    ///     Samples the grid at the given positions, each expressed in <see cref="DemRasterInfo.CoordinateEpsg" />.
    /// </summary>
    /// <param name="ct">
    ///     Cancellation. A cancelled call returns what it filled so far, so callers
    ///     check the token before using the result.
    /// </param>
    DemRasterSample Sample(IReadOnlyList<DemPosition> positions, CancellationToken ct = default);
}
