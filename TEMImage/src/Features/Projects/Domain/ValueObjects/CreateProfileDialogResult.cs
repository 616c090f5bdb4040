namespace TEMImage.Features.Projects.Domain.ValueObjects;

/// <summary>
/// The profile the user asked for: its name, the inversion run it is cut from and the search
/// radius around the drawn line, in metres.
/// </summary>
public sealed record CreateProfileDialogResult(string ProfileName, long InversionRunId, double SearchRadiusMeters);
