/*
 * Stacks raw data into stations. It offers a per-file pass driven by a sounding distance, a
 * minimum raw count and an optional uniform standard deviation, a restack of chosen station ids,
 * and a write of file station coordinates.
 */
using System.Threading;
using TEMImage.Shared.Contracts.DataStacking;

namespace TEMImage.Features.DataStacking.Domain.UseCases.Interfaces;

public interface IProcessRawStackUseCase
{
    /// <summary>
    /// The token comes before the two preserve flags, so those flags are best passed by name.
    /// </summary>
    Task ExecuteWithPreFilteredDataAsync(
        long fileId,
        double soundingDistance,
        int minRawPerStation,
        double? uniStd,
        string? source = null,
        CancellationToken ct = default,
        bool preserveManualStationFilters = true,
        bool preserveStationIds = false);

    Task RestackStationsAsync(
        IReadOnlyCollection<long> stationIds,
        double? uniStd,
        int minRawPerStation,
        string? source = null,
        CancellationToken ct = default);

    Task SetFileStationCoordinatesAsync(
        IReadOnlyList<FileStationCoordinate> coordinates,
        string? source = null,
        CancellationToken ct = default);
}
