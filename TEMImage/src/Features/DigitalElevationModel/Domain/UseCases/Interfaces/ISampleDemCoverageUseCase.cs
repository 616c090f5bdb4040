namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

/// <summary>Samples DEM files against projected project positions.</summary>
public interface ISampleDemCoverageUseCase
{
	/// <summary>The files in priority order: first match wins.</summary>
	IReadOnlyList<IDemRaster> Prioritise(IEnumerable<IDemRaster> dems);

	/// <summary>
	/// Samples every position, letting each file fill the positions the earlier ones left as
	/// no data. <paramref name="dems"/> must already be in priority order (see
	/// <see cref="Prioritise"/>).
	/// </summary>
	Task<DemSampleResult> SampleAsync(IReadOnlyList<IDemRaster> dems, IReadOnlyList<DemPosition> positions,
		IProgress<DemSampleProgress>? progress = null, CancellationToken ct = default);
}
