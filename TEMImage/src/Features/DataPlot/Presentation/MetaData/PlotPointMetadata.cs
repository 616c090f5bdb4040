namespace TEMImage.Features.DataPlot.Presentation.MetaData;

using System;
using TEMImage.Shared.Types;

/// <summary>
/// Provides detailed metadata for a specific profile point (gate) within a trace.
/// DataId and GateNumber form a composite primary key for the data point.
/// </summary>
/// <param name="DataId">Primary key from database data table.</param>
/// <param name="StationIndex">Primary key from stations table. Null for depth profiles.</param>
/// <param name="ProfileCoordinate">Custom axis value (distance or depth).</param>
/// <param name="Timestamp">Date and time of the measurement.</param>
/// <param name="Moment">Physical moment of the trace.</param>
/// <param name="GateNumber">Gate index within the EnsembleResult.</param>
/// <param name="IsFiltered">Indicates whether the point was filtered.</param>
/// <param name="FilterReason">Filter reason, or null if not filtered.</param>
/// <param name="FilterFlags">Bitfield of active filter identifiers for this point.</param>
public sealed record PlotPointMetadata(
    long DataId,
    int? StationIndex,
    double ProfileCoordinate,
    DateTimeOffset Timestamp,
    MomentType Moment,
    int GateNumber,
    bool IsFiltered,
    string? FilterReason,
    FilteringReason FilterFlags = FilteringReason.None);
