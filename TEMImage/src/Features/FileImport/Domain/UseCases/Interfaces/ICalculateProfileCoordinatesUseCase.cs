/*
 * Computes profile coordinates for a project's raw data records, optionally starting from
 * coordinate seeds; the returned task carries no result value.
 */
using TEMImage.Features.FileImport.Domain.Entities;

namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

public interface ICalculateProfileCoordinatesUseCase
{
    Task CalculateProfileCoordinates(
        long projectId,
        ICollection<RawData> rawData,
        ProfileCoordinateSeeds? seeds = null,
        CancellationToken ct = default);
}
