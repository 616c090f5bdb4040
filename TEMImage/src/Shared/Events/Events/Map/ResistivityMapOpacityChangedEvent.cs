namespace TEMImage.Shared.Events.Events.Map;

/// <summary>
/// Published when the user changes the overlay opacity of a resistivity-map
/// layer from the project tree context menu, which should mirror the
/// resistivity-map tab's own opacity percent so both inputs share one model.
/// </summary>
public sealed class ResistivityMapOpacityChangedEvent(long gridSetId, float opacity) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Grid-set whose resistivity-map overlay opacity changed.</summary>
    public long GridSetId { get; } = gridSetId;
    /// <summary>New overlay opacity in 0.0..1.0.</summary>
    public float Opacity { get; } = opacity;
}
