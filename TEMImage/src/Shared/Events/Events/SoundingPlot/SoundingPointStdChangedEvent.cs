/*
 * Reports that standard-deviation values changed for a set of stations and moments in one project,
 * optionally tagged with an operation id. Raw data ids are not carried, only station ids and
 * moments.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Events.Events.SoundingPlot;

/// <summary>
/// Raised when standard-deviation values change outside the local ViewModel-driven preview action.
/// </summary>
public sealed class SoundingPointStdChangedEvent : Types.AppEventBase
{
    public int ProjectId
    {
        get;
    }

    public IReadOnlyList<long> StationIds
    {
        get;
    }

    public IReadOnlyList<MomentType> Moments
    {
        get;
    }

    public Guid OperationId
    {
        get;
    }

    public SoundingPointStdChangedEvent(
        int projectId,
        IEnumerable<long> stationIds,
        IEnumerable<MomentType> moments,
        Guid operationId = default)
    {
        ProjectId = projectId;
        // Null inputs become empty arrays and repeated ids collapse to one, so [7, 7, 9] gives [7,
        // 9].
        StationIds = stationIds?.Distinct().ToArray() ?? Array.Empty<long>();
        Moments = moments?.Distinct().ToArray() ?? Array.Empty<MomentType>();
        OperationId = operationId;
    }
}
