namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>Parameters for building a new <see cref="TEMImage.Features.Map.Domain.Entities.ProfileLine"/>.</summary>
public sealed record ProfileCreationRequest(string ProfileName, long InversionRunId, double SearchRadiusMeters);
