namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     What became of one coordinate while sampling a stack of rasters.
/// </summary>
public enum DemSampleStatus : byte
{
    /// <summary>The coordinate has no position at all — there was nothing to look up.</summary>
    NoPosition,

    /// <summary>No raster in the stack covers the position.</summary>
    Outside,

    /// <summary>The position is covered, but every covering raster had nodata there.</summary>
    NoData,

    /// <summary>An elevation was taken.</summary>
    Sampled
}
