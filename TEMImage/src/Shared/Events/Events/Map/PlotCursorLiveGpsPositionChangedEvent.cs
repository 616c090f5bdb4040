namespace TEMImage.Shared.Events.Events.Map;

/// <summary>
/// Published when the hovered or pinned plot cursor resolves to a GPS position,
/// or clears that display.
/// </summary>
public sealed class PlotCursorLiveGpsPositionChangedEvent(
    double? utmX,
    double? utmY,
    long? projectId,
    bool isPinned = false)
    : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>UTM easting (metres), or null when inactive.</summary>
    public double? UtmX { get; } = utmX;
    /// <summary>UTM northing (metres), or null when inactive.</summary>
    public double? UtmY { get; } = utmY;
    /// <summary>Project whose plot the cursor is over (hover) or that owns the pinned station.</summary>
    public long? ProjectId { get; } = projectId;
    /// <summary>True when this event carries a pinned highlight update; false for hover updates.</summary>
    public bool IsPinned { get; } = isPinned;

    /// <summary>True when a numeric UTM position is present.</summary>
    public bool IsActive => UtmX.HasValue && UtmY.HasValue && ProjectId.HasValue;

    /// <summary>Returns an event instance representing hover clear.</summary>
    public static PlotCursorLiveGpsPositionChangedEvent Clear()
        => new(null, null, null, false);

    /// <summary>Returns a pinned-highlight update event.</summary>
    public static PlotCursorLiveGpsPositionChangedEvent Pinned(double utmX, double utmY, long projectId)
        => new(utmX, utmY, projectId, isPinned: true);

    /// <summary>Clears the pinned highlight without disturbing the live cursor.</summary>
    public static PlotCursorLiveGpsPositionChangedEvent ClearPinned()
        => new(null, null, null, isPinned: true);
}
