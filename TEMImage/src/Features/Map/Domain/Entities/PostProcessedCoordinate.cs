using TEMImage.Shared.Types;

namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// A UTM coordinate cached for the lifetime of a project (when the user has
/// chosen to host post-processed data), ready to be re-projected to screen
/// coordinates on every map refresh. Used for all three site tables:
/// <c>iVEC_TxRxForInversionRun_Table</c>, <c>iVEC_InversionRun_Table</c>, and
/// <c>iVEC_Background_Profile_Table</c>.
/// </summary>
public class PostProcessedCoordinate
{
    // --- Identity ---
    public long DataId { get; set; }           // TxRx_Id, SPSiteId, or profile DataId
    /// <summary>
    /// This field holds either the as-logged line id or the filtered one, so two coordinates are
    /// comparable only when they share a LayerType.
    /// </summary>
    public int LineUid { get; set; }           // TxRx_Line_Uid (as-logged) OR InvRunTxRx_Line_Uid (filtered)
    public int? ProjectUid { get; set; }       // null for ModelNode / Profile layers

    // --- Position ---
    public double UtmX { get; set; }
    public double UtmY { get; set; }
    public double UtmZ { get; set; }
    /// <summary>
    /// EPSG gives the UTM zone that UtmX and UtmY are expressed in. Reprojection needs it, because
    /// equal numbers in different zones are different places.
    /// </summary>
    public int EPSG { get; set; }

    // --- Preserved customization ---
    public CustomizationOptions? CustomizationOptions { get; set; }

    /// <summary>TxRx moment group.</summary>
    public MomentType Moment { get; set; }

    /// <summary>Which source table this coordinate came from.</summary>
    public CoordinateLayerType LayerType { get; set; }

    // --- Legacy aliases ---
    public double X => UtmX;
    /// <summary>
    /// X, Y and Z only read the Utm properties, so setting UtmX also changes what X returns.
    /// </summary>
    public double Y => UtmY;
    public double Z => UtmZ;

    /// <summary>
    /// The defaults describe a low-moment project coordinate with no customization. ModelNode and
    /// Profile callers must pass their own layerType and leave projectUid null.
    /// </summary>
    public PostProcessedCoordinate(
        double utmX, double utmY, double utmZ, int epsg,
        long dataId, int lineUid,
        int? projectUid = null,
        MomentType moment = MomentType.Low,
        CustomizationOptions? customizationOptions = null,
        CoordinateLayerType layerType = CoordinateLayerType.Project)
    {
        UtmX = utmX;
        UtmY = utmY;
        UtmZ = utmZ;
        EPSG = epsg;
        DataId = dataId;
        LineUid = lineUid;
        ProjectUid = projectUid;
        Moment = moment;
        CustomizationOptions = customizationOptions;
        LayerType = layerType;
    }

    /// <summary>
    /// The output leaves out EPSG, so equal text from two coordinates does not mean they are the
    /// same point.
    /// </summary>
    public override string ToString() => $"({UtmX}, {UtmY}, {UtmZ})";
}
