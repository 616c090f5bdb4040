namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     What unit a raster's elevations are stated in.
/// </summary>
public enum DemHeightUnit
{
    /// <summary>Nothing declared.</summary>
    NotStated,

    /// <summary>metre.</summary>
    Metres,

    /// <summary>decimetre.</summary>
    Decimetres,

    /// <summary>centimetre.</summary>
    Centimetres,

    /// <summary>millimetre.</summary>
    Millimetres,

    /// <summary>foot, declared on the vertical axis.</summary>
    Feet,

    /// <summary>Any unit that says "survey foot".</summary>
    UsSurveyFeet,

    /// <summary>The vertical axis names no unit of its own.</summary>
    VerticalCrsUnit,

    /// <summary>A unit name we do not recognise at all.</summary>
    Unrecognised
}
