namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published when a profile is successfully created and saved to the database.
/// Contains profile identification and forward-returned audit fields.
///
/// Subscribers: ProfileTreeViewModel, ProfilesViewModel, MapView.axaml.cs, any other consumer needing to react to new profile creation.
/// </summary>
public sealed class ProfileCreatedEvent(long profileId, string profileName, long? inversionRunId = null) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>The newly created profile's ID (database-backed).</summary>
    public long ProfileId { get; } = profileId;

    /// <summary>The newly created profile's name.</summary>
    public string ProfileName { get; } = profileName;

    /// <summary>Inversion run that was used to create the profile, if any.</summary>
    public long? InversionRunId { get; } = inversionRunId;
}
