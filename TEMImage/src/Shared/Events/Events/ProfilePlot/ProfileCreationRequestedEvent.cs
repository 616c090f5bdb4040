namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published when the user clicks Create on the Create Profile dialog.
/// Subscribed by MapViewModel to execute profile creation request handling.
///
/// Contains all profile parameters: name, selected model-run owner,
/// and spatial search radius.
/// </summary>
public sealed class ProfileCreationRequestedEvent(
    string profileName,
    long inversionRunId,
    double searchRadiusMeters) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>User-entered profile name.</summary>
    public string ProfileName { get; } = profileName;

    /// <summary>ID of the model version whose nodes provide the data.</summary>
    public long InversionRunId { get; } = inversionRunId;

    /// <summary>Spatial search radius in metres.</summary>
    public double SearchRadiusMeters { get; } = searchRadiusMeters;
}
