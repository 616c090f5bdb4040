/*
 * Mutable map point holding position, EPSG code, data and line ids, an optional project id and
 * styling, a moment and a rendering source.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// Represents a TEM coordinate.
/// </summary>
public class MapCoordinate
{
    public long DataId { get; set; }
    public int LineUid { get; set; }
    public int? ProjectUid { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public int EPSG { get; set; }
    public CustomizationOptions? CustomizationOptions { get; set; }
    public MomentType Moment { get; set; }
    
    /// <summary>
    /// The source of the coordinates for rendering
    /// </summary>
    public CoordinateSource Source { get; set; }

    /// <summary>
    /// Leaving out the optional arguments gives no project, no customization and a Low moment;
    /// every value can still be changed afterwards.
    /// </summary>
    public MapCoordinate(double x, double y, double z, int epsg, long dataId, int lineUid, CoordinateSource source, int? projectUid = null, CustomizationOptions? customizationOptions = null, MomentType moment = MomentType.Low)
    {
        X = x;
        Y = y;
        Z = z;
        EPSG = epsg;
        DataId = dataId;
        LineUid = lineUid;
        ProjectUid = projectUid;
        CustomizationOptions = customizationOptions;
        Source = source;
        Moment = moment;
    }

    /// <summary>
    /// The text form omits the ids, EPSG code and styling.
    /// </summary>
    public override string ToString()
    {
        return $"({X}, {Y}, {Z}) - {Source}";
    }
}
