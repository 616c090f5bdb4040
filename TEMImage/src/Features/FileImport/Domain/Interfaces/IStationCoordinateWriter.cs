/*
 * Writes file station coordinates; unlike the repository method of the same name, it takes no
 * source argument.
 */
using TEMImage.Shared.Contracts.DataStacking;

namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IStationCoordinateWriter
{
    Task SetFileStationCoordinatesAsync(
        IReadOnlyList<FileStationCoordinate> coordinates,
        CancellationToken ct = default);
}
