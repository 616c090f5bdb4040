using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

public interface IOpenDemFileUseCase
{
    /// <summary>
    ///     The formats the opener can read.
    /// </summary>
    IReadOnlyList<DemFileFormat> Formats { get; }

    /// <summary>
    ///     Opens a raster and reads its metadata. Throws
    ///     <see cref="Exceptions.DemFileException" /> when the file cannot be used.
    /// </summary>
    Task<IDemRaster> OpenAsync(string filePath, int projectEpsg, CancellationToken ct = default);

    /// <summary>
    ///     Applies the project system to a raster that declares none, taking every value as
    ///     written. A raster that already knows its system is left as it is.
    /// </summary>
    /// <returns>True when a system had to be assumed.</returns>
    bool AssumeProjectCoordinateSystem(IDemRaster dem, int projectEpsg);
}
