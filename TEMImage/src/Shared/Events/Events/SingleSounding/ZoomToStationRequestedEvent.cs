using TEMImage.Shared.Events.Types;

namespace TEMImage.Shared.Events.Events.SingleSounding;

/// <summary>
/// Raised when a user requests to zoom to a specific station location on the map.
/// </summary>
public sealed class ZoomToStationRequestedEvent : AppEventBase
{
    /// <summary>
    /// Gets the UTM X coordinate of the station to zoom to.
    /// </summary>
    public double UtmX
    {
        get;
    }

    /// <summary>
    /// Gets the UTM Y coordinate of the station to zoom to.
    /// </summary>
    public double UtmY
    {
        get;
    }

    /// <summary>
    /// Gets the project ID for the station.
    /// </summary>
    public long ProjectId
    {
        get;
    }

    /// <summary>
    /// Initializes a new instance of the ZoomToStationRequestedEvent class.
    /// </summary>
    /// <param name="utmX">UTM X coordinate.</param>
    /// <param name="utmY">UTM Y coordinate.</param>
    /// <param name="projectId">Project ID.</param>
    public ZoomToStationRequestedEvent(double utmX, double utmY, long projectId)
    {
        // Coordinates are passed through as given, with no check of zone or range.
        UtmX = utmX;
        UtmY = utmY;
        ProjectId = projectId;
    }
}
