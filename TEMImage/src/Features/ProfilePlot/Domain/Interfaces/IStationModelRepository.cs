using TEMImage.Features.ProfilePlot.Domain.Entities;

namespace TEMImage.Features.ProfilePlot.Domain.Interfaces;

/// <summary>
/// Reads station models and the project context of an inversion run.
/// </summary>
public interface IStationModelRepository
{
    /// <summary>
    /// Loads all station models for an inversion run.
    /// </summary>
    Task<IReadOnlyList<StationModelData>> GetByInversionRunIdAsync(
        long inversionRunId,
        CancellationToken ct = default);

    /// <summary>
    /// Null when no project is found for the run.
    /// </summary>
    Task<long?> GetProjectIdByInversionRunIdAsync(long inversionRunId, CancellationToken ct = default);

    /// <summary>Returns the project's EPSG code, or null if not set.</summary>
    Task<int?> GetProjectEpsgAsync(long projectId, CancellationToken ct = default);
}
