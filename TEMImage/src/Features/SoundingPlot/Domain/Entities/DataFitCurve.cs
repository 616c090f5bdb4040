/*
 * Holds measured and forward dB/dt with standard deviations over gate times for one moment,
 * optionally tied to a station.
 */
using System.Collections.Generic;

namespace TEMImage.Features.SoundingPlot.Domain.Entities;

public sealed record DataFitCurve(
    Shared.Types.MomentType Moment,
    IReadOnlyList<double> Times,
    IReadOnlyList<double> MeasuredDbdt,
    IReadOnlyList<double> Std,
    IReadOnlyList<double> ForwardDbdt,
    long? StationId = null);
