/*
 * Holds one stored profile as an immutable object: its inversion run, name, model and layer
 * counts, the model data as a string, its GPS points, a sort order and an optional ARGB line
 * color. CreateProfileUseCase builds one with id 0 before saving it.
 */
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;

namespace TEMImage.Features.ProfilePlot.Domain.Entities;

public sealed class ProfileListEntry
{
    public ProfileListEntry(
        long id,
        long inversionRunId,
        string profileName,
        int nModels,
        int nLayers,
        string profileData,
        IReadOnlyList<ProfileGpsPoint> gpsPoints,
        int sortOrder = 0,
        int? lineColorArgb = default)
    {
        Id = id;
        InversionRunId = inversionRunId;
        ProfileName = profileName;
        NModels = nModels;
        NLayers = nLayers;
        ProfileData = profileData;
        // A null point list becomes an empty one, so GpsPoints is never null.
        GpsPoints = gpsPoints ?? [];
        SortOrder = sortOrder;
        LineColorArgb = lineColorArgb;
    }

    public long Id { get; }

    public long InversionRunId { get; }

    public string ProfileName { get; }

    public int NModels { get; }

    public int NLayers { get; }

    public string ProfileData { get; }

    public IReadOnlyList<ProfileGpsPoint> GpsPoints { get; }

    public int SortOrder { get; }

    public int? LineColorArgb { get; }
}
