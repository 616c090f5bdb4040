namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>One inversion run as the model list shows it.</summary>
public sealed record InversionRunSummary(long InversionRunId, string InversionRunName, DateTime CreatedAt, bool Completed, int SortOrder);
