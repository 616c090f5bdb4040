namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// Represents the start and end time ranges of time ranges that have been imported.
/// </summary>
/// <param name="Start">Earliest StartTime in all imported files</param>
/// <param name="End">Latest EndTime in all imported files</param>
public sealed record ImportedTimeRange(DateTime Start, DateTime End);
