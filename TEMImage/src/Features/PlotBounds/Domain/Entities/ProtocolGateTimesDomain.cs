namespace TEMImage.Features.PlotBounds.Domain.Entities;

/// <summary>Time-gate arrays sourced from a project's most recent imported protocol.</summary>
internal sealed record ProtocolGateTimesDomain(
    IReadOnlyList<double> LowMomentGateOpenTimes,
    IReadOnlyList<double> LowMomentGateCloseTimes,
    IReadOnlyList<double> HighMomentGateOpenTimes,
    IReadOnlyList<double> HighMomentGateCloseTimes);
