namespace TEMImage.Shared.Events.Events.LupusInversion;

/// <summary>
/// Published when an inversion run has been successfully deleted.
/// Subscribed by MapView.axaml.cs.
/// </summary>
public sealed class InversionDeletedEvent(long inversionRunId, long projectId) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>
    /// The run no longer exists in persistence; subscribers should drop anything keyed by this id.
    /// </summary>
    public long InversionRunId { get; } = inversionRunId;
    public long ProjectId { get; } = projectId;
}
