using System.Collections.Generic;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Contracts.DataStacking;

namespace TEMImage.Features.FileImport.Service;

/// <summary>
/// Implementation of the station coordinate writer where coordinates are persisted through the DataStacking project
/// contract, keeping the persistence owned by the DataStacking feature.
/// </summary>
public class StationCoordinateWriter : IStationCoordinateWriter
{
    private readonly IDataStackingImportContract _stackingContract;

    public StationCoordinateWriter(IDataStackingImportContract stackingContract)
    {
        _stackingContract = stackingContract;
    }

    /// <summary>
    /// Forwards the coordinates without copying or checking them. "FileImport" is passed as the
    /// calling feature's name.
    /// </summary>
    public Task SetFileStationCoordinatesAsync(IReadOnlyList<FileStationCoordinate> coordinates, CancellationToken ct = default)
    {
        return _stackingContract.SetFileStationCoordinatesAsync(coordinates, source: "FileImport", ct: ct);
    }
}
