/*
 * Reads a station file from a path into a Result, checks whether a path holds station files, and
 * gets a line number that may be null.
 */
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IReadStationFileUseCase
{
    Task<Result<StationFile>> ReadStationFileAsync(string path, CancellationToken ct = default);
    Task<bool> CheckForStationFiles(string path);
    Task<int?> GetLineNumberAsync(string path);
}
