/*
 * Carries the outcome of a sounding point-filtering change for one project: the stations, raw data
 * records and moments touched, whether the action disabled points, and an operation id. The
 * constructor copies each incoming sequence into a de-duplicated array, so subscribers get lists
 * that are never null and do not change if the caller's source changes.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Events.Events.SoundingPlot;

/// <summary>
/// Raised when soundings plot state changes outside the local ViewModel-driven filtering action.
/// </summary>
public sealed class SoundingPointFilteringChangedEvent : Types.AppEventBase
{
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

    public bool IsDisableAction
    {
        get;
    }

    public Guid OperationId
    {
        get;
    }

    public SoundingPointFilteringChangedEvent(
        int projectId,
        IEnumerable<long> stationIds,
        IEnumerable<long> rawDataIds,
        IEnumerable<MomentType> moments,
        bool isDisableAction,
        Guid operationId = default)
    {
        ProjectId = projectId;
        // Distinct keeps first-seen order, so {5, 3, 5} becomes [5, 3]. A null sequence gives an
        // empty array rather than null.
        StationIds = stationIds?.Distinct().ToArray() ?? Array.Empty<long>();
        RawDataIds = rawDataIds?.Distinct().ToArray() ?? Array.Empty<long>();
        Moments = moments?.Distinct().ToArray() ?? Array.Empty<MomentType>();
        IsDisableAction = isDisableAction;
        // When the argument is omitted this is Guid.Empty.
        OperationId = operationId;
    }
}
