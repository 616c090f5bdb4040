namespace TEMImage.Features.LineIntervals.Domain.Interfaces;

public interface ILineToolCapabilityRepository
{
    /// <summary>
    /// True when the project supports driving-direction auto division.
    /// </summary>
    Task<bool> SupportsAutoDivisionAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    /// Nominal lag distance (metres) of the project. Null when none is resolvable.
    /// </summary>
    Task<double?> GetNominalLagDistanceAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    /// The project's EPSG CRS code. Null when no CRS is assigned.
    /// </summary>
    Task<int?> GetProjectEpsgAsync(long projectId, CancellationToken ct = default);
}
