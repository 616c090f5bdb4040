namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     Project id, name, the projection's coordinate extents, and the EPSG the extents are quoted in (4326
///     today -- decimal degrees). Used by the map overlay to cull DEMs that can't touch the project:
///     <c>IDemRepository</c> computes intersection in decimal degrees over plain double columns rather than
///     relying on SQLite spatial support, which is why the EPSG is carried rather than assumed.
/// </summary>
public class ProjectCoordinateDetails
{
    /// <summary>Primary key of the project.</summary>
    public required long ProjectId { get; init; }

    /// <summary>Project name, purely for display.</summary>
    public required string ProjectName { get; init; }

    /// <summary>The project's extent, axis-aligned, in <see cref="Epsg" /> coordinates.</summary>
    public required CoordinateExtent Extent { get; init; }

    /// <summary>EPSG code <see cref="Extent" /> is quoted in (e.g. 4326).</summary>
    public required int Epsg { get; init; }
}
