namespace TEMImage.Features.Workspace.Domain.Entities.Legacy;

/// <summary>
/// Represents a profile in the legacy database.
/// This corresponds to the PROFILE table in the original SQLite database.
/// </summary>
/// <param name="Id">Profile identifier.</param>
/// <param name="ProfileName">Name of the profile.</param>
/// <param name="NModels">Number of models in the profile.</param>
/// <param name="NLayers">Number of layers per model.</param>
/// <param name="ProfileData">Serialized profile data.</param>
public sealed record LegacyProfile(
    long Id,
    string ProfileName,
    int NModels,
    int NLayers,
    string ProfileData);
