namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     Why a raster's coverage could not be measured against the project.
/// </summary>
public enum DemCoverageIssue
{
    /// <summary>
    /// Coverage was measured and no issue stands in the way.
    /// </summary>
    None,
    NoCoordinateSystem,
    /// <summary>
    /// The raster has a coordinate system, but it cannot be transformed into the project system.
    /// </summary>
    NotTransformable
}
