using TEMImage.Shared.Types;

namespace TEMImage.Features.BulkProcessing.Domain.Entities;

/// <summary>
/// The result of tracking a plot section gate by gate.
/// </summary>
/// <param name="Lines">Line and section highlights, each tagged with its gate soundings.</param>
/// <param name="LowGateCount">How many followed lines were tagged low gate.</param>
/// <param name="HighGateCount">How many followed lines were tagged high gate.</param>
/// <param name="SectionsSpanMultipleFiles">True when a section carried a line from another file.</param>
public sealed record AdvancedGateSummary(
    IReadOnlyList<LineSoundingInfo> Lines,
    int LowGateCount,
    int HighGateCount,
    bool SectionsSpanMultipleFiles = false);

/// <summary>
/// The line or section highlight plus the gate sounding tracked along it.
/// </summary>
/// <param name="Section">The line or section highlight.</param>
/// <param name="LowCount">The low gate sounding count.</param>
/// <param name="HighCount">The high gate sounding count.</param>
public sealed record LineSoundingInfo(PlotSection Section, int LowCount, int HighCount);
