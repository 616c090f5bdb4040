/*
 * Request record naming a new profile, its inversion run and a search radius in meters.
 */
namespace TEMImage.Shared.Contracts.ProfilePlot;

public sealed record ProfileCreationRequestDto(
    string ProfileName,
    long InversionRunId,
    double SearchRadiusMeters);
