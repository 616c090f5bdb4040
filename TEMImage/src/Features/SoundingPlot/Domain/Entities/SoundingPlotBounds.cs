/*
 * Optional time, absolute DbDt and Rhoa limits, with separate Low and High sets for time and DbDt.
 */
namespace TEMImage.Features.SoundingPlot.Domain.Entities;

public sealed record SoundingPlotBounds(
    double? LowMinTime,
    double? LowMaxTime,
    double? HighMinTime,
    double? HighMaxTime,
    double? LowMinAbsDbDt,
    double? LowMaxAbsDbDt,
    double? HighMinAbsDbDt,
    double? HighMaxAbsDbDt,
    double? RhoaMin,
    double? RhoaMax);
