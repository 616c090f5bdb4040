/*
 * Persistence contract for stacked stations and the project data that stacking needs. Writes
 * either save stations for one file or replace them directly. Reads return raw-point filter state,
 * per-station raw contributions, single or batched stations, and project-level values such as
 * instrument type, uniform standard deviation, stored stacking settings and EPSG. Every member
 * accepts a cancellation token, and every member except the two raw-point reads takes an optional
 * source string.
 */
using TEMImage.Features.DataStacking.Domain.Entities;
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataStacking.Domain.Interfaces;

public interface IStationStackingRepository
{
    /// <summary>
    /// By default this removes the file's existing stations, keeps manual station filters and does
    /// not preserve station ids. The token sits before the two preserve flags, so a caller that
    /// sets those flags positionally must also pass the token; named arguments avoid this.
    /// </summary>
    Task SaveStationsForFileAsync(IEnumerable<StationStackingData> stations, long fileId, string? source = null,
        bool removeExistingStations = true, CancellationToken ct = default,
        bool preserveManualStationFilters = true, bool preserveStationIds = false);

    /// <summary>
    /// Unlike the per-file save, this takes no file id, and overwriting existing stations is on by
    /// default.
    /// </summary>
    Task ReplaceStationsAsync(IEnumerable<StationStackingData> stations, string? source = null,
        bool overwriteExistingStations = true, CancellationToken ct = default);

    /// <summary>
    /// One overload covers a whole file, the other an explicit set of raw data ids; neither takes a
    /// source.
    /// </summary>
    Task<IReadOnlyList<FilteredRawPoint>> GetFilteredRawPointsAsync(long fileId, CancellationToken ct = default);
    Task<IReadOnlyList<FilteredRawPoint>> GetFilteredRawPointsAsync(IEnumerable<long> rawDataIds, CancellationToken ct = default);

    /// <summary>
    /// Lists the raw data contributions recorded for one station.
    /// </summary>
    Task<IReadOnlyList<StationRawContribution>> GetStationContributionsAsync(
        long stationId, string? source = null, CancellationToken ct = default);

    /// <summary>
    /// The result is nullable, so callers must handle a station that is not found.
    /// </summary>
    Task<StationStackingData?> GetStationAsync(long stationId, string? source = null, CancellationToken ct = default);

    /// <summary>
    /// Results come back keyed by station id, not in the order the ids were passed.
    /// </summary>
    Task<IReadOnlyDictionary<long, StationStackingData>> GetStationsAsync(
        IReadOnlyCollection<long> stationIds, string? source = null, CancellationToken ct = default);

    Task<InstrumentType> GetInstrumentTypeAsync(long projectId, string? source = null, CancellationToken ct = default);

    Task<double> GetUniStdAsync(long projectId, string? source = null, CancellationToken ct = default);

    Task<IStackingSettings> GetStoredStackingSettingsAsync(long projectId, string? source = null,
        CancellationToken ct = default);

    Task<long> GetProjectIdAsync(long fileId, string? source = null, CancellationToken ct = default);

    Task<int> GetFileEPSG(long fileId, string? source = null, CancellationToken ct = default);

    Task<Dictionary<long, int>> GetLineIdMappingAsync(long projectId, string? source = null,
        CancellationToken ct = default);

    Task SetFileStationCoordinatesAsync(
        IReadOnlyList<FileStationCoordinate> coordinates,
        string? source = null,
        CancellationToken ct = default);

    /// <summary>
    /// Seed points are read for the project with one file excluded by its id.
    /// </summary>
    Task<IReadOnlyList<StationNumberSeedPoint>> GetStationNumberSeedPointsAsync(
        long projectId,
        long excludeFileId,
        string? source = null,
        CancellationToken ct = default);

    /// <summary>
    /// Returns a named tuple, so callers read LineNumber and StationNumber by name.
    /// </summary>
    Task<(int LineNumber, int StationNumber)> GetLineAndStationAsync(
        long fileId,
        string? source = null,
        CancellationToken ct = default);
}
