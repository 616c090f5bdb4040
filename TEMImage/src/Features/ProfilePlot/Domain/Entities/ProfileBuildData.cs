using TEMImage.Features.ProfilePlot.Domain.ValueObjects;

namespace TEMImage.Features.ProfilePlot.Domain.Entities;

/// <summary>Result of building profile model data (JSON for listinversion.ProfileData).</summary>
public sealed record ProfileBuildData(
    long ProjectId,
    int NModels,
    int NLayers,
    string ProfileDataJson,
    IReadOnlyList<ProfileGpsPoint> UpdatedGpsPoints);
