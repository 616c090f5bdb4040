namespace TEMImage.Features.ProfilePlot.Domain.ValueObjects;

/// <summary>Basic identification of a saved profile row.</summary>
public sealed record ProfileSummary(
	long Id,
	string Name,
	long InversionRunId,
	DateTime CreatedUtc);
