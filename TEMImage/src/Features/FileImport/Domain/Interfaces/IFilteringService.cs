using TEMImage.Features.FileImport.Domain.Entities;

namespace TEMImage.Features.FileImport.Domain.Interfaces;

/// <summary>
///     Computes post-import filters on raw data records.
///     Assigns FilteringReason flags; does not stack into stations.
/// </summary>
public interface IFilteringService
{
    /// <summary>
    /// Sets raw-data filter flags by comparing readings with the low and high moment target
    /// currents.
    /// </summary>
    Task FilterRawDataAsync(
        ICollection<RawData> data,
        double lowMomentTarget,
        double highMomentTarget,
        CancellationToken ct = default);

    /// <summary>
    ///     Runs the post-persistence filter stage for a project.
    /// </summary>
    Task FilterProjectStationsAsync(long projectId, CancellationToken ct = default);
}
