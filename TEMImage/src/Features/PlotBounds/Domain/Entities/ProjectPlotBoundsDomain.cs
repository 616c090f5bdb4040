using System;

namespace TEMImage.Features.PlotBounds.Domain.Entities;

// Internal domain payload for calculated plot-bound ranges.
internal sealed record ProjectPlotBoundsDomain(
    double? LowMinTime,
    double? LowMaxTime,
    double? HighMinTime,
    double? HighMaxTime,
    double? LowMinAbsDbDt,
    double? LowMaxAbsDbDt,
    double? HighMinAbsDbDt,
    double? HighMaxAbsDbDt,
    double? RhoaMin,
    double? RhoaMax,
    DateTime CalculatedAtUtc,
    double? VoltageMin = null,
    double? VoltageMax = null,
    double? TimeMin = null,
    double? TimeMax = null);
