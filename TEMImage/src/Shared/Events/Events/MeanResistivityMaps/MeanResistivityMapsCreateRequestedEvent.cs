namespace TEMImage.Shared.Events.Events.MeanResistivityMaps;

/// <summary>
/// Published when the user requests creation of mean-resistivity-map nodes for an
/// inversion's parent project.
///
/// Null <see cref="InversionRunId"/> targets every selected project. A non-null
/// value restricts the operation to the selected project that owns the
/// inversion run when that inversion belongs to a selected project.
/// Subscribed by MeanResistivityMapsService.
/// </summary>
public sealed class MeanResistivityMapsCreateRequestedEvent(long? inversionRunId = null)
    : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Inversion run scope, or null for every selected project.</summary>
    public long? InversionRunId { get; } = inversionRunId;
}
