namespace TEMImage.Features.GateProcessing.Domain.Entities;

/// <summary>
/// A project's per-line sounding gate-coverage roll-up.
/// </summary>
/// <param name="Lines">Per-line sounding counts.</param>
/// <param name="LowGateCount">Soundings with a low gate across the project.</param>
/// <param name="HighGateCount">Soundings with a high gate across the project.</param>
/// <param name="SectionsSpanMultipleFiles">True when a section survey's sections span more than one data file.</param>
public sealed record ProjectGateSummary(
    IReadOnlyList<LineSoundingTally> Lines,
    int LowGateCount,
    int HighGateCount,
    bool SectionsSpanMultipleFiles = false);
