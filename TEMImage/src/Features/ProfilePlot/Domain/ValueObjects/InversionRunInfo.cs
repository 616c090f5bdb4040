namespace TEMImage.Features.ProfilePlot.Domain.ValueObjects;

/// <summary>Basic identification of the inversion run a profile belongs to.</summary>
public sealed record InversionRunInfo(long InversionRunId, string InversionRunName);
