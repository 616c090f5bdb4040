namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     Where a raster's coordinate reference system came from — and therefore how much to
///     trust it when the grid rewrites it to the project system.
/// </summary>
public enum DemCrsOrigin
{
    /// <summary>The raster declares no coordinate system at all.</summary>
    Missing,

    /// <summary>The raster declares a readable coordinate system in its own file.</summary>
    File,

    /// <summary>The user set it by hand after a refusal; treated like a declared value.</summary>
    SetByUser,

    /// <summary>We assumed the project system; this is logged as a warning.</summary>
    AssumedProjectZone
}
