namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     The ordered mosaic-with-fill result of sampling a list of positions across multiple DEMs,
///     first-wins per position -- dem_sampler.md's aggregate. Pure composition of each DEM's already
///     position-aligned <see cref="DemRasterSample" />; this type never visits positions itself.
/// </summary>
public sealed class DemSampleResult
{
    /// <summary>
    /// positionCount has to match the position list, and demCount has to match the overlapping DEM
    /// list passed to SampleAll. Every array is indexed on one of those two lists.
    /// </summary>
    public DemSampleResult( int positionCount, int demCount )
    {
        Elevations = new double[ positionCount ];
        // NaN together with a DemIndex of -1 is the "no winner yet" state. The composer relies on
        // this to apply first-wins: a position takes a value only while it is still unfilled.
        Array.Fill( Elevations, double.NaN );
        DemIndex = new int[ positionCount ];
        Array.Fill( DemIndex, -1 );
        // Status is not prefilled, unlike Elevations and DemIndex. Every entry has to be assigned
        // during composition, or it keeps the enum's default member.
        Status = new DemSampleStatus[ positionCount ];
        PerDem = new DemCoverage[ demCount ];
        // Each DEM gets its own DemCoverage instance, so one DEM's counters never alias another's.
        // With a demCount of zero, PerDem is simply empty.
        for ( int i = 0; i < demCount; i++ )
        {
            PerDem[ i ] = new DemCoverage();
        }
    }

    /// <summary>
    ///     The winning elevation, or <c>NaN</c> where no DEM supplied a value -- <c>null</c>/no-data per
    ///     the sampling contract.
    /// </summary>
    public double[] Elevations { get; }

    /// <summary>
    ///     Zero-based index of the winning DEM (first-wins in supplied order, already filtered to
    ///     overlapping DEMs), or <c>-1</c> where no DEM was sampled.
    /// </summary>
    public int[] DemIndex { get; }

    /// <summary>Why each position did or did not yield a height, per dem_sampler.md's status table.</summary>
    public DemSampleStatus[] Status { get; }

    /// <summary>
    ///     Per-sampled-DEM coverage, index-aligned to the <c>overlapping</c> list passed to
    ///     <c>SampleAll</c>, detail/debug only -- not hot-loop data.
    /// </summary>
    public DemCoverage[] PerDem { get; }

    /// <summary>Total positions resolved to real elevations.</summary>
    public int SampledCount { get; set; }

    /// <summary>Total positions any DEM read errored on, or whose centre failed its own geo-transform.</summary>
    public int OutsideCount { get; set; }

    /// <summary>Total positions with no covering DEM and at least one resolvable central coordinate.</summary>
    public int NoDataCount { get; set; }

    /// <summary>Total positions whose central coordinate was unresolvable by any DEM -- counted apart from a genuine miss.</summary>
    public int NoPositionCount { get; set; }
}
