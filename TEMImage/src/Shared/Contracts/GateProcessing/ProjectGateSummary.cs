namespace TEMImage.Shared.Contracts.GateProcessing;

/// <summary>
/// Per-line count of Low and High gate soundings. Section entries carry
/// their From/To range.
/// </summary>
public sealed record LineSoundingCount(
    int LineNumber,
    int LowCount,
    int HighCount,
    bool IsSection = false,
    double From = 0,
    double To = 0);

/// <summary>
/// Project-wide summary metadata for gate-point extraction.
/// </summary>
public sealed record ProjectGateSummary(
    IReadOnlyList<LineSoundingCount> Lines,
    int LowGateCount,
    int HighGateCount,
    bool SectionsSpanMultipleFiles = false);
