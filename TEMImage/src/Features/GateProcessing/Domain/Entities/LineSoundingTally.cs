namespace TEMImage.Features.GateProcessing.Domain.Entities;

/// <summary>
/// Per-line sounding counts for one line of a project — one row of a project's gate-coverage summary.
/// </summary>
/// <remarks>
/// <para>When <see cref="IsSection" /> is true, the row covers one span of the line bounded by
/// <see cref="From" /> and <see cref="To" />; otherwise it covers the whole line.</para>
/// </remarks>
public sealed record LineSoundingTally(int LineNumber, int LowCount, int HighCount,
    bool IsSection = false, double From = 0, double To = 0);
