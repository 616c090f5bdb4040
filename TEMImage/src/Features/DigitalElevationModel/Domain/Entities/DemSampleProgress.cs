namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     Progress of a multi-DEM sample, reported once per DEM as it is read. Lives in the Domain layer
///     because <c>IDemRasterSamplerService.SampleAsync</c>'s signature carries it -- a Service-layer home
///     would reverse the dependency direction (Services depends on Domain, never the reverse).
/// </summary>
/// <param name="DemIndex">Zero-based index of the DEM just sampled; <paramref name="DemCount" /> once all are done.</param>
/// <param name="DemCount">Total number of DEMs being sampled.</param>
public readonly record struct DemSampleProgress( int DemIndex, int DemCount )
{
    /// <summary>
    ///     Whole percent complete, <c>0</c>-<c>100</c>, for a determinate progress bar. Returns
    ///     <c>100</c> for an empty set so the bar closes rather than dividing by zero.
    /// </summary>
    public int Percent => DemCount == 0 ? 100 : ( 100 * DemIndex ) / DemCount;
}
