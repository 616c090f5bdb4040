namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     Raw, single-DEM result of sampling positions against one raster -- the leaf the ordered
///     mosaic-with-fill (dem_sampler.md) is composed from. Every array in this type is indexed identically
///     to the <c>IReadOnlyList&lt;SamplePosition&gt;</c> it was sampled against.
/// </summary>
public sealed class DemRasterSample
{
    /// <summary>
    /// All arrays are sized to the positions passed to the sampler, so index i always refers to the
    /// same position in every array. A count of zero gives empty arrays, and a negative count
    /// throws.
    /// </summary>
    public DemRasterSample( int positionCount )
    {
        Elevations = new double[ positionCount ];
        // NaN marks "not sampled" without borrowing a real value. A declared no-data value such as
        // -9999 could not serve this purpose, because it may be a legitimate elevation in another
        // DEM.
        Array.Fill( Elevations, double.NaN );
        Status = new DemSampleStatus[ positionCount ];
        // Defaulting every entry to NoData means a position this DEM never visits still reports a
        // reason, instead of the enum's default member.
        Array.Fill( Status, DemSampleStatus.NoData );
    }

    /// <summary>Source DEM elevation, or <c>NaN</c> where this DEM did not sample the position.</summary>
    public double[] Elevations { get; }

    /// <summary>
    ///     Why each position did or did not sample to data, paired with <see cref="Elevations" />.
    /// </summary>
    /// <remarks>
    ///     Every entry starts as <see cref="DemSampleStatus.NoData" />, so a position this DEM never
    ///     visited reads as missing DEM data.
    /// </remarks>
    public DemSampleStatus[] Status { get; }

    /// <summary>
    ///     Number of positions this DEM's own geo-transform could not convert into a pixel coordinate --
    ///     reported separately rather than folded into <see cref="Elevations" />' no-data, per
    ///     dem_sampler.md.
    /// </summary>
    public int TransformFailed { get; set; }

    /// <summary>
    ///     Number of positions on which this DEM's read itself errored (dem_sampler.md's
    ///     "per-block read error" accounting unit).
    /// </summary>
    public int ReadFailures { get; set; }

    /// <summary>
    /// This holds the envelope of the sampled positions. The sampler assigns it, so it stays unset
    /// until sampling fills it.
    /// </summary>
    public CoordinateExtent PositionBounds { get; set; }
}
