/*
 * Immutable event types that the data plot publishes: aux plot visibility, the selected project,
 * section and moment, sign flips for stations and moments, and changed y-axis bounds for one
 * source and moment. Each derives from AppEventBase and takes all of its data in the constructor,
 * with get-only properties.
 */
using System.Collections.Generic;
using System.Linq;
using TEMImage.Shared.Events.Types;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Events.Events.DataPlot;

public sealed class AuxPlotVisibilityChangedEvent : AppEventBase
{
    public AuxPlotVisibilityChangedEvent(bool isVisible)
    {
        IsVisible = isVisible;
    }

    public bool IsVisible { get; }
}

public sealed class DataPlotContextChangedEvent : AppEventBase
{
    public DataPlotContextChangedEvent(int projectUid, PlotSection selectedSection, MomentType selectedMoment)
    {
        ProjectUid = projectUid;
        SelectedSection = selectedSection;
        SelectedMoment = selectedMoment;
    }

    public int ProjectUid { get; }
    public PlotSection SelectedSection { get; }
    public MomentType SelectedMoment { get; }
}

public sealed class DataPlotSignFlippedEvent : AppEventBase
{
    public int ProjectId { get; }
    public IReadOnlyList<long> StationIds { get; }
    public IReadOnlyList<MomentType> Moments { get; }

    public DataPlotSignFlippedEvent(int projectId, IEnumerable<long>? stationIds,
        IEnumerable<MomentType>? moments)
    {
        ProjectId = projectId;
        // A null input becomes an empty list. Duplicates are dropped, and first-seen order is
        // kept, so [3, 3, 5] becomes [3, 5].
        StationIds = stationIds?.Distinct().ToArray() ?? [];
        Moments = moments?.Distinct().ToArray() ?? [];
    }
}

public sealed class DataPlotYAxisBoundsChangedEvent : AppEventBase
{
    /// <summary>
    /// The bounds are stored as given. Nothing checks that yMin is below yMax.
    /// </summary>
    public DataPlotYAxisBoundsChangedEvent(int projectId, SourceType source,
        MomentType moment, double yMin, double yMax)
    {
        ProjectId = projectId;
        Source = source;
        Moment = moment;
        YMin = yMin;
        YMax = yMax;
    }

    public int ProjectId { get; }
    public SourceType Source { get; }
    public MomentType Moment { get; }
    public double YMin { get; }
    public double YMax { get; }
}
