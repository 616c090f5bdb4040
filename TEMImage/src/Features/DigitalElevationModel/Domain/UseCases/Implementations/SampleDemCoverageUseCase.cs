namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Implementations;

using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Logging;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

/// <summary>
/// Explores how well the DEM layer covers a set of projected project positions and, when
/// asked, fills those positions' elevations from it.
/// </summary>
/// <remarks>
/// Pure domain: positions in, plain results out, no UI and no per-file format code. How a
/// file is read, measured or blended is its own concern; this class only decides which
/// positions are still waiting and hands each file its coordinates.
/// </remarks>
public sealed class SampleDemCoverageUseCase : ISampleDemCoverageUseCase
{
	private static readonly TimingMetric SampleMetric = new("DigitalElevationModel", "coverage_sample",
		"Sampled {DemCount} DEM files at {PositionCount} positions");

	private readonly ILogger<SampleDemCoverageUseCase> _logger;

	public SampleDemCoverageUseCase(ILogger<SampleDemCoverageUseCase> logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// The files in priority order: smallest ground cell first. A fine survey beats a coarser
	/// elevation model wherever both cover the same ground; files with no reliable cell size
	/// come after the ones that state one.
	/// </summary>
	public IReadOnlyList<IDemRaster> Prioritise(IEnumerable<IDemRaster> dems)
	{
		// A NaN or infinite resolution sorts as double.MaxValue, so such files land after every
		// file with a stated cell size; OrderBy is stable, so ties keep their input order.
		return dems
			.OrderBy(dem => double.IsFinite(dem.Info.GroundResolutionMetres)
				? dem.Info.GroundResolutionMetres : double.MaxValue)
			.ToList();
	}

	/// <summary>
	/// Samples every position, letting each file fill the positions the earlier ones left as
	/// no data. <paramref name="dems"/> must already be in priority order (see
	/// <see cref="Prioritise"/>).
	/// </summary>
	public Task<DemSampleResult> SampleAsync(IReadOnlyList<IDemRaster> dems,
		IReadOnlyList<DemPosition> positions, IProgress<DemSampleProgress>? progress = null,
		CancellationToken ct = default)
	{
		// The token is also passed to Task.Run, so a request cancelled before the work starts
		// yields a cancelled task without sampling anything.
		return Task.Run(() => Sample(dems, positions, progress, ct), ct);
	}

	/// <summary>	The blocking body: run it off the calling thread.	</summary>
	private DemSampleResult Sample(IReadOnlyList<IDemRaster> dems, IReadOnlyList<DemPosition> positions,
		IProgress<DemSampleProgress>? progress, CancellationToken ct)
	{
		var timing = SampleMetric.Start();
		var result = new DemSampleResult(positions.Count, dems.Count);
		var pending = new List<int>(positions.Count);

		for (int i = 0; i < positions.Count; i++)
		{
			// Positions without a finite place are never pending and keep the default status,
			// which the final tally counts as no position.
			if (positions[i].HasPosition)
			{
				// Every pending position starts as Outside; a file that asks about it overwrites
				// that with NoData or Sampled.
				result.Status[i] = DemSampleStatus.Outside;
				pending.Add(i);
			}
		}

		// Marks positions filled by any file so each pass can drop them from pending in one sweep.
		var sampled = new bool[positions.Count];

		// Stops early once every position is filled, so the remaining files keep zero counts and
		// no issue.
		for (int d = 0; d < dems.Count && pending.Count > 0; d++)
		{
			ct.ThrowIfCancellationRequested();
			progress?.Report(new DemSampleProgress(d, dems.Count));

			var dem = dems[d];
			var info = dem.Info;
			var coverage = result.PerDem[d];

			// A file without a coordinate system is still tried when some pending position has an
			// unknown Epsg too.
			if (!info.HasCrs && !pending.Any(i => positions[i].Epsg == DemPosition.UnknownEpsg))
			{
				coverage.Issue = DemCoverageIssue.NoCoordinateSystem;
				_logger.LogDebug("DEM {FilePath} has no coordinate system and is not used", info.FilePath);
				continue;
			}

			var toAsk = PositionsToAsk(dem, positions, pending);
			var rasterSample = dem.Sample(toAsk.Select(i => positions[i]).ToList(), ct);
			coverage.TransformFailed = rasterSample.TransformFailed;
			coverage.ReadFailures = rasterSample.ReadFailures;
			coverage.PositionBounds = rasterSample.PositionBounds;

			if (rasterSample.TransformFailed > 0)
			{
				_logger.LogWarning("{Count} of {Total} positions could not be transformed into the coordinate system of DEM {FilePath}",
					rasterSample.TransformFailed, toAsk.Count, info.FilePath);
			}

			// Also true when nothing was asked, since both counts are then zero.
			if (rasterSample.TransformFailed == toAsk.Count)
			{
				// None of the asked positions could be brought into the file's coordinate system:
				// it contributes nothing either way.
				coverage.Issue = DemCoverageIssue.NotTransformable;
				continue;
			}

			for (int t = 0; t < toAsk.Count; t++)
			{
				int index = toAsk[t];
				switch (rasterSample.Status[t])
				{
					case DemSampleStatus.Sampled:
						result.Elevations[index] = rasterSample.Elevations[t];
						result.DemIndex[index] = d;
						result.Status[index] = DemSampleStatus.Sampled;
						coverage.Sampled++;
						sampled[index] = true;
						break;

					// A later file may still turn NoData into Sampled; a position only ever moves
					// forward from Outside.
					case DemSampleStatus.NoData:
						result.Status[index] = DemSampleStatus.NoData;
						coverage.NoData++;
						break;
				}
			}

			// Runs after the whole batch so the indexes in toAsk stay valid while statuses are
			// written.
			pending.RemoveAll(i => sampled[i]);
		}

		foreach (var status in result.Status)
		{
			switch (status)
			{
				case DemSampleStatus.Sampled:
					result.SampledCount++;
					break;
				case DemSampleStatus.NoData:
					result.NoDataCount++;
					break;
				case DemSampleStatus.Outside:
					result.OutsideCount++;
					break;
				default:
					result.NoPositionCount++;
					break;
			}
		}

		// A final report of dems.Count of dems.Count, even when the loop stopped early.
		progress?.Report(new DemSampleProgress(dems.Count, dems.Count));
		timing.Log(_logger, dems.Count, positions.Count);
		return result;
	}

	/// <summary>
	/// The still-pending positions worth handing to this particular file. A position lying
	/// outside its extent (in the position's own <see cref="DemPosition.Epsg"/>) is certain to
	/// come back no data, so it is not asked and keeps its earlier status. The extremes of what
	/// is left are always asked, whatever the extents say: a file whose coverage extends past
	/// its own extent must still report the footprint honestly.
	/// </summary>
	private static List<int> PositionsToAsk(IDemRaster dem, IReadOnlyList<DemPosition> positions,
		List<int> pending)
	{
		var toAsk = new List<int>();

		// Each Epsg's extent, transformed once and reused for every position in that system.
		var extents = new Dictionary<int, CoordinateExtent?>();
		// int.MinValue is no real Epsg, so the first position always triggers an extent lookup.
		int currentEpsg = int.MinValue;
		CoordinateExtent? current = null;

		// pending is never empty here because the caller's loop stops once it is.
		int westernmost = pending[0];
		int easternmost = pending[0];
		int southernmost = pending[0];
		int northernmost = pending[0];

		foreach (int index in pending)
		{
			var position = positions[index];
			if (position.Epsg != currentEpsg)
			{
				currentEpsg = position.Epsg;
				// Caches null too, so a missing extent is looked up only once per Epsg.
				if (!extents.TryGetValue(currentEpsg, out current))
					extents[currentEpsg] = current = dem.ExtentIn(currentEpsg);
			}

			// A null extent cannot rule a position out, so every position in that system is asked.
			if (current is null || current.Contains(position.X, position.Y))
				toAsk.Add(index);

			if (position.X < positions[westernmost].X)
				westernmost = index;
			if (position.X > positions[easternmost].X)
				easternmost = index;
			if (position.Y < positions[southernmost].Y)
				southernmost = index;
			if (position.Y > positions[northernmost].Y)
				northernmost = index;
		}

		// Distinct keeps a position that is extreme in two directions from being added twice; one
		// already added inside the extent is not added again.
		foreach (int index in new[] { westernmost, easternmost, southernmost, northernmost }.Distinct())
		{
			var position = positions[index];
			// The extent for this position's Epsg was already looked up above.
			var extent = extents[position.Epsg];
			if (extent is not null && !extent.Contains(position.X, position.Y))
				toAsk.Add(index);
		}

		return toAsk;
	}
}
