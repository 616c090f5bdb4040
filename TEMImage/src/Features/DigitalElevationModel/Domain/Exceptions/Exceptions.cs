namespace TEMImage.Features.DigitalElevationModel.Domain.Exceptions;

/// <summary>Why a raster file could not be accepted. Mapped onto translation keys by the VM.</summary>
public enum DemFileFailure
{
    Unreadable,
    NoRasterBand,
    NotGeoreferenced,
    /// <summary>
    /// Georeferenced only by ground control points, with no geotransform.
    /// </summary>
    OnlyGroundControlPoints,
    Empty,
    ColourImage,
    /// <summary>
    /// The path holds non-ASCII characters, which the raster reader refuses.
    /// </summary>
    NonAsciiPath,

    /// <summary>
    ///     The raster declares a coordinate system, but it cannot be read, so the
    ///     coordinate system has to be set by hand.
    /// </summary>
    UnknownCoordinateSystem
}

/// <summary>Why a lookup against an elevation web service did not return an answer.</summary>
public enum ElevationServiceFailure
{
    Unknown,
    /// <summary>
    /// The service refused because too many requests were made.
    /// </summary>
    RateLimited,
    ServerError,
    Unreachable,
    /// <summary>
    /// No answer came within the client timeout.
    /// </summary>
    Timeout
}
