/*
 * Opens DEM rasters through GDAL, offering GeoTIFF (.tif, .tiff) as its only format, and runs the
 * open on the thread pool so the caller is not blocked.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

namespace TEMImage.Features.DigitalElevationModel.Data.Adapters;

/// <summary>Opens DEM files through GDAL (<see cref="GdalDemRaster"/>).</summary>
public class GdalDemRasterReader(ILogger<GdalDemRasterReader> logger) : IDemRasterReader
{
    public IReadOnlyList<DemFileFormat> Formats { get; } =
    [
        new("GeoTIFF", ["*.tif", "*.tiff"]),
    ];

    /// <summary>
    /// The token only stops the work if it is cancelled before Task.Run starts it;
    /// GdalDemRaster.Open gets no token.
    /// </summary>
    public Task<IDemRaster> OpenAsync(string filePath, CancellationToken ct = default) =>
        Task.Run<IDemRaster>(() => GdalDemRaster.Open(filePath, logger), ct);
}
