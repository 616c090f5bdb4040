using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

public interface ISampleDemCoverageUseCase
{
    /// <summary>
    ///     Orders the open grids for sampling. Does not dispose any of them: a grid the caller
    ///     kept open but this leaves out of the order must still be disposed by the caller.
    /// </summary>
    IReadOnlyList<IDemRaster> Prioritise(IEnumerable<IDemRaster> dems);

    /// <summary>
    ///     Samples every position against every grid.
    /// </summary>
    /// <param name="dems">The grids to sample, in whatever order the caller wants used.</param>
    /// <param name="positions">
    ///     One position per output slot, each already expressed in
    ///     <see cref="DemSampleResult.Epsg" />.
    /// </param>
    /// <param name="progress">Reports sampling progress; omit it for a headless pass.</param>
    /// <param name="ct">Cancellation.</param>
    Task<DemSampleResult> SampleAsync(
        IReadOnlyList<IDemRaster> dems,
        IReadOnlyList<DemPosition> positions,
        IProgress<DemSampleProgress>? progress = null,
        CancellationToken ct = default);
}
