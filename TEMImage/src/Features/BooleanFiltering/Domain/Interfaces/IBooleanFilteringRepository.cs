/*
 * Declares storage access for boolean filtering: reading raw and station filter records and their
 * points, reading project settings and target currents, writing filter reasons, and mapping raw
 * ids to related records. Raw records are read by file id and station records by project id, and
 * each point read takes a list of ids.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Shared.Processing;

namespace TEMImage.Features.BooleanFiltering.Domain.Interfaces;

public interface IBooleanFilteringRepository
{
    Task<List<SavableRawFilterPoint>> GetRawAsync(long fileId, CancellationToken ct = default);
    Task<List<SavableFilterPoint>> GetRawPointsAsync(IReadOnlyList<long> rawIds, CancellationToken ct = default);

    Task<List<SavableStationFilterPoint>> GetStationAsync(long projectId, CancellationToken ct = default);
    Task<List<SavableFilterPoint>> GetStationPointsAsync(IReadOnlyList<long> stationIds, CancellationToken ct = default);
    /// <summary>
    /// Maps a file to its project id, the key that the settings and target-current reads take.
    /// </summary>
    Task<long> GetProjectId(long fileId, CancellationToken ct = default);
    Task<ProcessingSettings> GetProcessingSettingsAsync(long projectId, CancellationToken ct = default);
    Task<List<double>> GetTargetCurrentsAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    /// Has a batch overload below; both take an optional source string that defaults to null.
    /// </summary>
    Task SetFilterReason(ISavableFilterPoint dataPoint, string? source = null, CancellationToken ct = default);
    Task SetFilterReason(IEnumerable<ISavableFilterPoint> dataPoints, string? source = null, CancellationToken ct = default);
    Task<IReadOnlyList<long>> GetStationsAffectedAsync(IReadOnlyList<long> affectedRawIds, CancellationToken ct = default);
    Task<IReadOnlyList<long>> GetRawIdsWithoutStationAsync(IReadOnlyList<long> rawIds, CancellationToken ct = default);
    Task<IReadOnlyList<long>> GetFileIdsForRawAsync(IReadOnlyList<long> rawIds, CancellationToken ct = default);
    Task<bool> IsLegacyImportProjectAsync(long projectId, CancellationToken ct = default);
}
