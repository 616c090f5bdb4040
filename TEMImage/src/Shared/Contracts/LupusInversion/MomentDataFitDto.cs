/*
 * Groups one moment's times with its measured, Std and forward value lists, plus an optional
 * station id.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.LupusInversion;

public sealed record MomentDataFitDto(
    MomentType Moment,
    IReadOnlyList<double> Times,
    IReadOnlyList<double> MeasuredDbdt,
    IReadOnlyList<double> Std,
    IReadOnlyList<double> ForwardDbdt,
    long? StationId);
