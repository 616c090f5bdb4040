namespace TEMImage.Features.ProfilePlot.Domain.UseCases.Requests;

/// <summary>Request to create a profile from a map sightline.</summary>
public sealed record ProfileCreationRequest(
	string ProfileName,
	long InversionRunId,
	double SearchRadiusMeters);
