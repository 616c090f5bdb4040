using TEMImage.Features.DigitalElevationModel.Domain.Entities;

namespace TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

/// <summary>
///     Opens elevation rasters, and names the formats it is able to read.
/// </summary>
public interface IDemRasterReader
{
    /// <summary>
    ///     The formats this reader can open — what the file dialog accepts.
    /// </summary>
    IReadOnlyList<DemFileFormat> Formats { get; }

    /// <summary>
    ///     Opens a raster and reads its metadata. Throws
    ///     <see cref="Exceptions.DemFileException" /> when the file cannot be used.
    /// </summary>
    Task<IDemRaster> OpenAsync(string filePath, CancellationToken ct = default);
}
