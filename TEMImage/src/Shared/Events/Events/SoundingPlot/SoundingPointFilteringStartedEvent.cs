/*
 * Announces that a point-filtering operation has begun for one project, naming the operation id
 * and the stations, raw data records and moments involved. The operation id is required here, and
 * the same property appears on the failed and changed events.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Events.Events.SoundingPlot;

/// <summary>
/// Raised when a point-filtering workflow intentionally starts for visible plot updates.
/// </summary>
public sealed class SoundingPointFilteringStartedEvent : Types.AppEventBase
{
    public Guid OperationId
    {
        get;
    }

    public int ProjectId
    {
        get;
    }

    public IReadOnlyList<long> StationIds
    {
        get;
    }

    public IReadOnlyList<long> RawDataIds
    {
        get;
    }

    public IReadOnlyList<MomentType> Moments
    {
        get;
    }

    public SoundingPointFilteringStartedEvent(
        Guid operationId,
        int projectId,
        IEnumerable<long> stationIds,
        IEnumerable<long> rawDataIds,
        IEnumerable<MomentType> moments)
    {
        OperationId = operationId;
        ProjectId = projectId;
        // Duplicates are dropped in first-seen order, and a null input becomes an empty array.
        StationIds = stationIds?.Distinct().ToArray() ?? Array.Empty<long>();
        RawDataIds = rawDataIds?.Distinct().ToArray() ?? Array.Empty<long>();
        Moments = moments?.Distinct().ToArray() ?? Array.Empty<MomentType>();
    }
}
