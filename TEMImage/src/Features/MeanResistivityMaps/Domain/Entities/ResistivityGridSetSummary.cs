namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

/// <summary>
/// Lightweight summary of a <see cref="MeanResistivityGridSet"/> without the payload.
/// Used for displaying results in a table.
/// </summary>
public sealed record ResistivityGridSetSummary(
    long Id,
    long InversionRunId,
    string Name,
    DateTime CreatedUtc);
