/*
 * Turns the filtered raw soundings of one file into stacked stations, or recomputes chosen
 * stations from their stored raw rows, and writes them back through the stacking repository. For a
 * file, continuous instruments are split by line and then into profile sections, while static
 * instruments give one station per moment and channel. Each stack averages every gate's dBdt with
 * a relative standard error that never drops below a minimum relative error. Fallback statistics
 * and per-gate filter flags mark stacks that lack enough usable raw data. Restacking keeps a
 * station's identity and location, and it keeps manual gate overrides where the raw data is not
 * usable.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.DataStacking.Domain.Calculations;
using TEMImage.Features.DataStacking.Domain.Entities;
using TEMImage.Features.DataStacking.Domain.Interfaces;
using TEMImage.Features.DataStacking.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataStacking.Domain.UseCases.Implementations
{
	/// <summary>
	/// Holds no state between calls apart from the injected repository, station filter and logger,
	/// so its methods only share data through their arguments and the repository.
	/// </summary>
	public class ProcessRawStackUseCase : IProcessRawStackUseCase
	{
		/// <summary>
		/// Lowest relative error any stack can report; GetMinimumRelativeError raises smaller or
		/// invalid settings to this value.
		/// </summary>
		private const double DefaultMinimumRelativeError = 0.03;
		/// <summary>
		/// Magnitude at or below which a dBdt value or a gate mean counts as zero and is left out
		/// of the statistics.
		/// </summary>
		private const double MinimumUsableDbDt = 1e-25;

		private readonly IStationStackingRepository _stationStackingRepo;
		private readonly ILogger<ProcessRawStackUseCase> _logger;
		private readonly IStationFilter _stationFilter;
		/// <summary>
		/// Line number given to every point whose LineId is null, so those points still get seeded
		/// station numbering.
		/// </summary>
		private const int TowedLineNumber = -1;

		public ProcessRawStackUseCase(
			IStationStackingRepository stationStackingRepo,
			IStationFilter stationFilter,
			ILogger<ProcessRawStackUseCase> logger)
		{
			_stationStackingRepo = stationStackingRepo;
			_stationFilter = stationFilter;
			_logger = logger;
		}
		
		/// <summary>
		/// Stacks a whole file and replaces its stations; even when nothing can be stacked, an
		/// empty set is saved so no stale stations stay behind. The two preserve flags are passed
		/// straight to the repository save.
		/// </summary>
		public async Task ExecuteWithPreFilteredDataAsync(long fileId, double soundingDistance, int minRawPerStation, double? uniStd = null, string? source = null, CancellationToken ct = default, bool preserveManualStationFilters = true, bool preserveStationIds = false)
		{
			var projectId = await _stationStackingRepo.GetProjectIdAsync(fileId, source, ct);
			// The returned EPSG value is not kept here; only the awaited call happens.
			await _stationStackingRepo.GetFileEPSG(fileId, source, ct);

			var rawPoints = await _stationStackingRepo.GetFilteredRawPointsAsync(fileId, ct);

			var instrumentType = await _stationStackingRepo.GetInstrumentTypeAsync(projectId, source, ct);

			// This check comes before the uniStd lookup and the instrument switch, so an empty
			// file makes no further repository calls.
			if (rawPoints.Count == 0)
			{
				_logger.LogWarning("No filtered raw points found for file {FileId}", fileId);
				await _stationStackingRepo.SaveStationsForFileAsync(
					Array.Empty<StationStackingData>(),
					fileId,
					source,
					true,
					ct,
					preserveManualStationFilters,
					preserveStationIds);
				return;
			}

			// An explicit uniStd wins; only a null argument falls back to the project's stored
			// value.
			uniStd ??= await _stationStackingRepo.GetUniStdAsync(projectId, source, ct);
			
			IList<StationStackingData> stationStacks = new List<StationStackingData>();
			// Continuous instruments are stacked along lines and sections; the static ones take a
			// single line and station number from the file. Any other instrument type yields no
			// stacks and therefore saves an empty set.
			switch (instrumentType)
			{
				case InstrumentType.tTEM:
				case InstrumentType.TEM2Go:
				case InstrumentType.floatTEM:
					var lineIdMapping = await _stationStackingRepo.GetLineIdMappingAsync(projectId, source, ct);
					IReadOnlyList<StationNumberSeedPoint> stationNumberSeeds =
						await _stationStackingRepo.GetStationNumberSeedPointsAsync(projectId, fileId, source, ct);
					stationStacks = StackTTEM(
						rawPoints,
						soundingDistance,
						minRawPerStation,
						uniStd.Value,
						lineIdMapping,
						instrumentType == InstrumentType.TEM2Go,
						fileId,
						stationNumberSeeds);
					break;
				// All stacks from a static file share this one line and station number.
				case InstrumentType.sTEM:
				case InstrumentType.xTEM:
				case InstrumentType.sTEMp:
					var (lineNumber, stationNumber) = await _stationStackingRepo.GetLineAndStationAsync(fileId, source, ct);
					stationStacks = StackSTEM(rawPoints, uniStd.Value, projectId, fileId, lineNumber, stationNumber);
					break;
				default:
					_logger.LogWarning("Stacking is not supported for instrument type {InstrumentType} (file {FileId})", instrumentType, fileId);
					break;
			}

			// Both branches call the same save; only the warning differs.
			if (stationStacks.Count == 0)
			{
				_logger.LogWarning("No station stacks created from file {FileId}", fileId);
				await _stationStackingRepo.SaveStationsForFileAsync(
					Array.Empty<StationStackingData>(),
					fileId,
					source,
					true,
					ct,
					preserveManualStationFilters,
					preserveStationIds);
			}
			else
			{
				await _stationStackingRepo.SaveStationsForFileAsync(
					stationStacks,
					fileId,
					source,
					true,
					ct,
					preserveManualStationFilters,
					preserveStationIds);
			}

			_logger.LogDebug("Stacked {StationCount} stations for file {FileId}", stationStacks.Count, fileId);
		}

		/// <summary>
		/// Recomputes existing stations from the raw rows they reference and replaces them in one
		/// batch. Settings are resolved per project and cached, so a batch spanning several
		/// projects makes each lookup once per project. Stations that are missing, reference no
		/// rows, or whose rows are all gone are logged and left untouched.
		/// </summary>
		public async Task RestackStationsAsync(IReadOnlyCollection<long> stationIds, double? uniStd, int minRawPerStation, string? source = null, CancellationToken ct = default)
		{
			if (stationIds.Count == 0)
			{
				return;
			}

			// Duplicate ids are removed so that each station is rebuilt and replaced only once.
			var uniqueStationIds = stationIds.Distinct().ToArray();
			var existingStations = await _stationStackingRepo.GetStationsAsync(uniqueStationIds, source, ct);
			var rawDataIds = existingStations.Values
				.SelectMany(station => station.RawDataIds ?? [])
				.Distinct()
				.ToArray();
			// All raw rows for the batch are fetched in one call and keyed by RawStackId for
			// lookup per station.
			var rawPointsById = rawDataIds.Length == 0
				? []
				: (await _stationStackingRepo.GetFilteredRawPointsAsync(rawDataIds, ct))
					.ToDictionary(point => point.RawStackId);
			var restackedStations = new List<StationStackingData>(uniqueStationIds.Length);
			// These caches are keyed by project id and live only for this call.
			var isContinuousByProject = new Dictionary<long, bool>();
			var uniStdByProject = new Dictionary<long, double>();
			var storedStackingByProject = new Dictionary<long, IStackingSettings?>();

			foreach (var stationId in uniqueStationIds)
			{
				ct.ThrowIfCancellationRequested();

				if (!existingStations.TryGetValue(stationId, out var existingStation))
				{
					_logger.LogWarning("Station {StationId} not found; skipping restack", stationId);
					continue;
				}

				// Rows are sorted by RawStackId, so the stacking order, and with it the
				// floating-point sums, does not depend on the stored id order.
				var stationRawDataIds = (existingStation.RawDataIds ?? []).Distinct().ToArray();
				if (stationRawDataIds.Length == 0)
				{
					_logger.LogWarning("No contribution rows found for station {StationId}; skipping restack", stationId);
					continue;
				}

				var rawPoints = stationRawDataIds
					.Where(rawPointsById.ContainsKey)
					.Select(rawId => rawPointsById[rawId])
					.OrderBy(point => point.RawStackId)
					.ToList();
				if (rawPoints.Count == 0)
				{
					_logger.LogWarning("None of the {RawCount} raw rows referenced by station {StationId} exist; skipping restack", stationRawDataIds.Length, stationId);
					continue;
				}
				var projectId = existingStation.ProjectId;
				if (!storedStackingByProject.TryGetValue(projectId, out var storedStacking))
				{
					storedStacking = await _stationStackingRepo.GetStoredStackingSettingsAsync(projectId, source, ct);
					storedStackingByProject[projectId] = storedStacking;
				}

				// A project with stored stacking settings uses their minimum relative error and
				// raw count in place of the arguments; the arguments only apply when no settings
				// are stored.
				double? projectRequestedUniStd = storedStacking == null ? uniStd : storedStacking.MinimumRelativeError;
				var projectMinRawPerStation = storedStacking?.MinRawPerStation ?? minRawPerStation;
				double projectUniStd;
				// If neither the settings nor the caller give a value, the project's uniStd is
				// fetched once and cached; values that were given are not cached.
				if (projectRequestedUniStd.HasValue)
				{
					projectUniStd = projectRequestedUniStd.Value;
				}
				else if (!uniStdByProject.TryGetValue(projectId, out projectUniStd))
				{
					projectUniStd = await _stationStackingRepo.GetUniStdAsync(projectId, source, ct);
					uniStdByProject[projectId] = projectUniStd;
				}

				// Continuous instruments are the same three types that StackTTEM handles in
				// ExecuteWithPreFilteredDataAsync.
				if (!isContinuousByProject.TryGetValue(projectId, out var isContinuous))
				{
					var instrumentType = await _stationStackingRepo.GetInstrumentTypeAsync(projectId, source, ct);
					isContinuous = instrumentType is InstrumentType.tTEM or InstrumentType.TEM2Go or InstrumentType.floatTEM;
					isContinuousByProject[projectId] = isContinuous;
				}
				// Only continuous projects enforce a minimum raw count; static stations need just
				// one point with an enabled gate. The continuous flag also decides whether raw
				// automatic reasons are cleared from usable stacks.
				var restackedStation = BuildRestackedStation(
					existingStation,
					rawPoints,
					projectUniStd,
					isContinuous,
					isContinuous ? projectMinRawPerStation : 1);
				restackedStations.Add(restackedStation);
			}

			if (restackedStations.Count == 0)
			{
				return;
			}

			// Nothing is written when every requested station was skipped.
			await _stationStackingRepo.ReplaceStationsAsync(restackedStations, source, true, ct);
			_logger.LogDebug("Restacked {StationCount} stations on demand", restackedStations.Count);
		}
		
		/// <summary>
		/// Stack TEM data: group by (line_id, profile section), compute arithmetic mean and std error.
		/// </summary>
		private IList<StationStackingData> StackTTEM(
			IReadOnlyList<FilteredRawPoint> filteredData,
			double soundingDistance,
			int minimumRawPerStation,
			double uniStd,
			Dictionary<long,int> lineIdMapping,
			bool isTEM2Go,
			long fileId,
			IReadOnlyList<StationNumberSeedPoint> stationNumberSeeds
			)
		{
			// Points with a null LineId form a single group that is positioned by global profile
			// coordinate and numbered as TowedLineNumber.
			var lineGroups = filteredData.GroupBy(point => point.LineId);
			var stationStacks = new List<StationStackingData>();
			foreach(var lineGroup in lineGroups)
			{
				var lineFilteredList = lineGroup.ToList();
				// Lined points are positioned along their own line; the null-forgiving access
				// assumes every point with a LineId has a LineProfileCoordinate.
				Func<FilteredRawPoint, double> coordinateSelector = p => p.GlobalProfileCoordinate;
				if (lineGroup.Key != null)
				{
					coordinateSelector = p => p.LineProfileCoordinate!.Value;
				}
				// A LineId that is missing from lineIdMapping leaves lineNumber null, and that
				// line's station numbering then starts at 1 without seeds.
				int? lineNumber = null;
				if(lineGroup.Key != null)
				{
					if (lineIdMapping.TryGetValue(lineGroup.Key.Value, out var mapped))
						lineNumber = mapped;
				}
				else
				{
					lineNumber = TowedLineNumber;
				}

				int stationNumber = 1;
				if (lineNumber.HasValue)
				{
					int lineNumberValue = lineNumber.GetValueOrDefault();
					var firstTime = lineFilteredList.Min(p => p.Timestamp);
					int previousStationNumber = 0;
					foreach (StationNumberSeedPoint seed in stationNumberSeeds)
					{
						if (seed.LineNumber == lineNumberValue && seed.Time < firstTime && seed.StationNumber > previousStationNumber)
						{
							previousStationNumber = seed.StationNumber;
						}
					}
					stationNumber = previousStationNumber + 1;
				}
				// Each profile section becomes one station number, shared by all of its moment and
				// channel stacks.
				foreach (var profileGroup in ProfileSectionGrouping.Group(lineFilteredList, coordinateSelector, soundingDistance))
				{
					// The key is (moment, channel), and CalculateStationStacks reads Item1 as the
					// moment and Item2 as the channel.
					var channelMomentGroup = profileGroup.GroupBy(point => (point.Moment, point.Channel)).ToDictionary(group => group.Key, group => group.ToList());
					CalculateStationStacks(
						minimumRawPerStation,
						uniStd,
						lineIdMapping,
						isTEM2Go,
						fileId,
						channelMomentGroup,
						lineGroup,
						stationNumber,
						stationStacks,
						profileGroup[0].ProjectId);
					// Numbers advance once per section, in the order the grouping returns them.
					stationNumber++;
				}
			}

			return stationStacks;
		}

		

		/// <summary>
		/// Builds one station per (moment, channel) group of a profile section and appends it to
		/// stationStacks. Location, line data and profile coordinates are computed once per
		/// channel, so the moments of a channel share one position.
		/// </summary>
		private void CalculateStationStacks(int minimumRawPerStation, double uniStd, Dictionary<long, int> lineIdMapping,
			bool isTEM2Go, long fileId, Dictionary<(MomentType, ChannelType), List<FilteredRawPoint>> channelMomentGroup,
			IGrouping<long?, FilteredRawPoint> lineGroup, int stationNumber,
			List<StationStackingData> stationStacks, long projectId)
		{
			// Grouping by channel merges both moments before the location is averaged.
			foreach (var channelGroup in channelMomentGroup.GroupBy(g => g.Key.Item2))
			{
				var all = channelGroup.SelectMany(g => g.Value).ToList();
				// Location comes from points that have at least one enabled gate; if no point
				// does, all points of the channel are used, so the averages are never taken over
				// an empty list.
				var useable = all.Where(HasEnabledGate).ToList();
				if (useable.Count == 0)
				{
					useable = channelGroup.SelectMany(g => g.Value).ToList();
				}

				// overall station location
				var utmX = useable.Average(p => p.UtmX);
				var utmY = useable.Average(p => p.UtmY);
				var utmZ = useable.Average(p => p.UtmZ);
				var latitude = useable.Average(p => p.Latitude);
				var longitude = useable.Average(p => p.Longitude);
				var elevation = useable.Average(p => p.Elevation);
				// Only TEM2Go stacks get an Rx-Tx distance; the other instruments leave it null.
				double? rxTxDistance = null;
				if (isTEM2Go)
				{
					rxTxDistance = useable.Average(p => p.RxTxDistance);
				}

				int lineNumber = -1;
				double? lineProfileCoordinate = null;
				if (lineGroup.Key != null)
				{
					lineProfileCoordinate = useable.Average(p => p.LineProfileCoordinate);
					// Unmapped lines reach this point with a null line number and keep the
					// default line number here.
					if (lineIdMapping.TryGetValue(lineGroup.Key.Value, out var mappedLineNumber))
						lineNumber = mappedLineNumber;
				}
				// The global coordinate is averaged for lined and unlined groups alike, while the
				// line coordinate is only filled for lined groups.
				double globalProfileCoordinate = useable.Average(p => p.GlobalProfileCoordinate);
				foreach (var component in channelGroup)
				{
					var allStationRawMeasurements = component.Value;
					var stationRawMeasurements = allStationRawMeasurements
						.Where(HasEnabledGate)
						.ToList();
					// A stack is usable only if it meets the minimum count of points with an
					// enabled gate; a minimum of 0 or 1 still needs one such point.
					var hasUsableRaw = stationRawMeasurements.Count > 0 &&
					                   stationRawMeasurements.Count >= minimumRawPerStation;
					if (!hasUsableRaw && stationRawMeasurements.Count > 0)
					{
						_logger.LogTrace("Not enough raw data to stack station {StationNumber} (moment {Moment}, channel {Channel}): expected {Expected}, got {RawCount}", stationNumber, component.Key.Item1, component.Key.Item2, minimumRawPerStation, stationRawMeasurements.Count);
					}

						// Current and time are averaged over the usable points, or over all points
						// when the stack falls back.
						var stackedRaw = hasUsableRaw ? stationRawMeasurements : allStationRawMeasurements;
						var avgCurrent = stackedRaw.Average(p => p.TxCurrent);
						// Each tick count is divided by the count before summing, so the running
						// total stays near a single timestamp rather than growing by a factor of
						// n.
						var averageTicks = stackedRaw.Sum(p => (double)p.Timestamp.Ticks / stackedRaw.Count);
						// Both paths get every point of the group. The normal path filters each
						// gate with IsUsableRawGate, and the fallback takes any finite value.
						var (mean, std, usedGates) = hasUsableRaw
							? MeanAndStdErr(allStationRawMeasurements, uniStd)
							: FallbackMeanAndStdErr(allStationRawMeasurements, uniStd);
						// Called on the per-gate mean and error lists after stacking and before
						// they go into the station.
						SignReversalStdInflation.Apply(mean, std);
						// Filter reasons stay null for usable stacks. A fallback stack gets
						// TooFewPoints on every gate when some points were enabled but too few;
						// otherwise it gets the raw points' own automatic reasons.
						var station = new StationStackingData
						{
							FileId = fileId,
							ProjectId = projectId,
							LineId = lineGroup.Key,
							StationNumber = stationNumber,
							LineNumber = lineNumber,
							Latitude = latitude,
							Longitude = longitude,
							Altitude = elevation,
							UtmX = utmX,
							UtmY = utmY,
							UtmZ = utmZ,
							RxTxDistance = rxTxDistance,
							LineProfileCoordinate = lineProfileCoordinate,
							GlobalProfileCoordinate = globalProfileCoordinate,
							TransmitterMoment = component.Key.Item1,
							ReceiverChannel = component.Key.Item2,
							TxCurrent = avgCurrent,
							TotalRawMeasurements = allStationRawMeasurements.Count,
							UsedGates = usedGates,
							RawDataIds = allStationRawMeasurements.Select(p => p.RawStackId).Distinct().ToList(),
							StationDatetime = new DateTime((long)averageTicks),
							Average = mean,
							Std = std,
							FilterReasons = hasUsableRaw ? null : CombinedFilteringReasons(allStationRawMeasurements, mean.Count, stationRawMeasurements.Count > 0),
						};
						stationStacks.Add(station);
				}
			}
		}

		/// <summary>
		/// Passes the coordinates through to the repository unchanged.
		/// </summary>
		public Task SetFileStationCoordinatesAsync(IReadOnlyList<TEMImage.Shared.Contracts.DataStacking.FileStationCoordinate> coordinates, string? source = null, CancellationToken ct = default)
		{
			return _stationStackingRepo.SetFileStationCoordinatesAsync(coordinates, source, ct);
		}
		
		/// <summary>
		/// Stacks a static file: one station per (channel, moment), all placed at the same averaged
		/// location and time across the whole file.
		/// </summary>
		private IList<StationStackingData> StackSTEM(
			IReadOnlyList<FilteredRawPoint> filteredData,
			double uniStd, 
			long projectId, 
			long fileId, 
			int lineNumber,
			int stationNumber)
		{
			var channelGroups = filteredData.GroupBy(point => (point.Channel, point.Moment));
			var stationStacks = new List<StationStackingData>();
			// Profile coordinates come from the point with the lowest global coordinate, and the
			// earliest timestamp breaks ties; First throws on empty input, which the caller rules
			// out.
			var firstPoint = filteredData.OrderBy(point => point.GlobalProfileCoordinate).ThenBy(point => point.Timestamp).First();
			double utmX = filteredData.Average(p => p.UtmX);
			double utmY = filteredData.Average(p => p.UtmY);
			double utmZ = filteredData.Average(p => p.UtmZ);
			double latitude =  filteredData.Average(p => p.Latitude);
			double longitude =  filteredData.Average(p => p.Longitude);
			double elevation = filteredData.Average(p => p.Elevation);
			DateTime averageTicksToDateTime =
				new DateTime((long)filteredData.Sum(p => (double)p.Timestamp.Ticks / filteredData.Count));
			foreach (var component in channelGroups)
			{
				var stationRawMeasurements = component.ToList();
				// If any point has an enabled gate, the points without one are removed; otherwise
				// every point is kept and the fallback statistics are used.
				var hasUsableRaw = stationRawMeasurements.Any(HasEnabledGate);
				if (hasUsableRaw)
				{
					stationRawMeasurements.RemoveAll(value => !HasEnabledGate(value));
				}

				if (stationRawMeasurements.Count == 0)
				{
					continue;
				}
				var averageCurrent = stationRawMeasurements.Average(p => p.TxCurrent);
				double? lineProfileCoordinate = null;
				// The line coordinate is only filled when the group's first point has a LineId,
				// and it is read from firstPoint, not from that point.
				if (stationRawMeasurements.ElementAt(0).LineId != null)
				{
					lineProfileCoordinate = firstPoint.LineProfileCoordinate;
				}
				var globalProfileCoordinate = firstPoint.GlobalProfileCoordinate;
				
				// Unlike the continuous path, the counts and raw ids here describe only the kept
				// points, and fallback reasons never use TooFewPoints.
				var (mean, std, usedGates) = hasUsableRaw
					? MeanAndStdErr(stationRawMeasurements, uniStd)
					: FallbackMeanAndStdErr(stationRawMeasurements, uniStd);
				SignReversalStdInflation.Apply(mean, std);
				var stationData = new StationStackingData
				{
					FileId = fileId,
					ReceiverChannel = component.Key.Channel,
					TransmitterMoment = component.Key.Moment,
					ProjectId = stationRawMeasurements[0].ProjectId,
					LineId = stationRawMeasurements[0].LineId,
					LineNumber = lineNumber,
					StationNumber = stationNumber,
					Latitude = latitude,
					Longitude = longitude,
					Altitude = elevation,
					UtmX = utmX,
					UtmY = utmY,
					UtmZ = utmZ,
					LineProfileCoordinate = lineProfileCoordinate,
					GlobalProfileCoordinate = globalProfileCoordinate,
					TxCurrent = averageCurrent,
					TotalRawMeasurements = stationRawMeasurements.Count,
					UsedGates = usedGates,
					RawDataIds = stationRawMeasurements.Select(p => p.RawStackId).Distinct().ToList(),
					StationDatetime = averageTicksToDateTime,
					Average = mean,
					Std = std,
					FilterReasons = hasUsableRaw
						? null
						: CombinedFilteringReasons(stationRawMeasurements, mean.Count, false),
				};
				stationStacks.Add(stationData);
			}

			return stationStacks;
		}
		
		/// <summary>
		/// Returns the mean and a relative, not absolute, standard error; empty input and a mean
		/// that is not finite or is near zero both give (0, 0).
		/// </summary>
		private static (double mean, double stdErr) MeanAndStdErr(IReadOnlyList<float> values, double uniStd)
		{
			if (values.Count == 0)
			{
				return (0, 0);
			}
			var minimumRelativeError = GetMinimumRelativeError(uniStd);
			if (values.Count == 1)
			{
				// A single value keeps a fixed 0.03 term added in quadrature to the minimum. With
				// the default minimum this gives sqrt(0.0009 + 0.0009) ≈ 0.0424.
				return (values[0], Math.Sqrt(0.03 * 0.03 + minimumRelativeError * minimumRelativeError));
			}

			double mean = values.Average();
			if (!double.IsFinite(mean) || Math.Abs(mean) <= MinimumUsableDbDt)
			{
				return (0, 0);
			}
			// Population variance (divided by n). Example: values 1.0, 1.2 and 0.8 give mean 1.0,
			// variance 0.0267, sd/√n/|mean| = 0.0943, and with a minimum of 0.03 an error of
			// sqrt(0.00889 + 0.0009) ≈ 0.0989.
			double variance = values.Sum(v => (v - mean) * (v - mean)) / values.Count;
			//relative error with minimum accounting for processing and system errors
			double error  = Math.Sqrt(
				Math.Pow(Math.Sqrt(variance) / Math.Sqrt(values.Count) / Math.Abs(mean), 2) +
				Math.Pow(minimumRelativeError, 2));
			return (mean, error);
		}

		/// <summary>
		/// Inverse-weighted mean; its error term uses uniStd as given, without the 0.03 floor, and
		/// a single value gets zero error.
		/// </summary>
		private static (double mean, double stdErr) WeightedMeanAndStdErr(IReadOnlyList<float> values, IReadOnlyList<double> weights, double uniStd)
		{
			if (weights.Count != values.Count)
				throw new ArgumentException("Weights and values must have the same length");
			if (values.Count == 0)
			{
				return (0, 0);
			}
			if (values.Count == 1)
			{
				return (values[0], 0);
			}

			double totalWeight = weights.Sum();
			double numerator = values.Zip(weights).Sum(p => p.First * p.Second);

			double weightedMean = numerator / totalWeight;
			// The spread term is sqrt(1/total weight) divided by the weighted mean, which makes it
			// a relative error like uniStd.
			double weightedVar = Math.Sqrt(1.0 / totalWeight) / weightedMean;
			var error = Math.Sqrt(
				Math.Pow(weightedVar, 2) +
				Math.Pow(uniStd, 2));
			return (weightedMean, error);
		}

		/// <summary>
		/// Recomputes one station from its raw rows and keeps its identity, position, current and
		/// time. The statistics and filter flags come fresh from the raw rows, with some flags
		/// carried over from the existing station. clearFallbackReasons decides whether a usable
		/// stack drops the automatic reasons its raw rows carry.
		/// </summary>
		private StationStackingData BuildRestackedStation(StationStackingData existing, IReadOnlyList<FilteredRawPoint> rawPoints, double uniStd, bool clearFallbackReasons, int minimumUsableRaw)
		{
			// This counts points that have any enabled gate, not gates.
			int gateCount = rawPoints.Count(HasEnabledGate);
			var hasUsableRaw = gateCount > 0 && gateCount >= minimumUsableRaw;
			List<float> mean;
			List<float> std;
			List<int> usedGates;
			// Mirrors the usable and fallback split in CalculateStationStacks, so restacking with
			// the same settings follows the same path.
			if (!hasUsableRaw)
			{
				(mean, std, usedGates) = FallbackMeanAndStdErr(rawPoints, uniStd);
			}
			else
			{
				(mean, std, usedGates) = MeanAndStdErr(rawPoints, uniStd);
			}
			SignReversalStdInflation.Apply(mean, std);
			List<FilteringReason>? mergedFilterReasons;
			// Fallback stacks get freshly built reasons, and only their manual overrides come from
			// the existing station. Usable stacks keep the existing reasons, resized to the
			// current gate count.
			if (!hasUsableRaw)
			{
				mergedFilterReasons = MergeManualOverrides(
					CombinedFilteringReasons(rawPoints, mean.Count, gateCount > 0),
					existing.FilterReasons);
			}
			else
			{
				mergedFilterReasons = clearFallbackReasons
					? WithoutRawAutomaticReasons(CloneFilterReasons(existing.FilterReasons, mean.Count), rawPoints)
					: CloneFilterReasons(existing.FilterReasons, mean.Count);
			}
			// Reference-based flags are cleared on every gate before the post-stacking filters get
			// the list. Gates with no usable raw values, or every gate of a fallback stack, are
			// flagged NoUsableRaw.
			for (int gateIndex = 0; gateIndex < mergedFilterReasons.Count; gateIndex++)
			{
				mergedFilterReasons[gateIndex] &= ~(FilteringReason.OutOfReferenceRange | FilteringReason.ReferenceNotUsable);
				if (!hasUsableRaw || (gateIndex < usedGates.Count && usedGates[gateIndex] == 0))
				{
					mergedFilterReasons[gateIndex] |= FilteringReason.NoUsableRaw;
				}
			}
			// Receives the list of reasons and the per-gate counts; nothing is assigned from the
			// call, so the station uses mergedFilterReasons as it stands afterwards.
			_stationFilter.RunPostStackingFilters(
				existing.ProjectId,
				isHighMoment: existing.TransmitterMoment == MomentType.High,
				mergedFilterReasons,
				usedGates);

			// TxCurrent is copied from the existing station rather than averaged again from
			// rawPoints.
			return new StationStackingData
			{
				ProjectId = existing.ProjectId,
				LineId = existing.LineId,
				FileId = existing.FileId,
				StationNumber = existing.StationNumber,
				LineNumber = existing.LineNumber,
				TransmitterMoment = existing.TransmitterMoment,
				ReceiverChannel = existing.ReceiverChannel,
				Latitude = existing.Latitude,
				Longitude = existing.Longitude,
				Altitude = existing.Altitude,
				UtmX = existing.UtmX,
				UtmY = existing.UtmY,
				UtmZ = existing.UtmZ,
				RxTxDistance = existing.RxTxDistance,
				LineProfileCoordinate = existing.LineProfileCoordinate,
				GlobalProfileCoordinate = existing.GlobalProfileCoordinate,
				TxCurrent = existing.TxCurrent,
				TotalRawMeasurements = rawPoints.Count,
				UsedGates = usedGates,
				RawDataIds = rawPoints.Select(point => point.RawStackId).Distinct().ToList(),
				StationDatetime = existing.StationDatetime,
				Average = mean,
				Std = std,
				FilterReasons = mergedFilterReasons,
				EPSG = existing.EPSG,
			};
		}

		/// <summary>
		/// Returns a new list padded with None or truncated to gateCount. Example: 3 reasons and 5
		/// gates give 2 None entries appended; 7 reasons become 5.
		/// </summary>
		private static List<FilteringReason> CloneFilterReasons(IReadOnlyList<FilteringReason>? source, int gateCount)
		{
			var result = source is null ? new List<FilteringReason>(gateCount) : new List<FilteringReason>(source);
			while (result.Count < gateCount) result.Add(FilteringReason.None);
			if (result.Count > gateCount) result.RemoveRange(gateCount, result.Count - gateCount);
			return result;
		}

		/// <summary>
		/// Removes, gate by gate, every flag that any raw point carries on that gate; the list is
		/// changed in place and also returned.
		/// </summary>
		private static List<FilteringReason> WithoutRawAutomaticReasons(List<FilteringReason> reasons, IReadOnlyList<FilteredRawPoint> rawPoints)
		{
			for (int gateIndex = 0; gateIndex < reasons.Count; gateIndex++)
				reasons[gateIndex] &= ~RawAutomaticReasons(rawPoints, gateIndex);
			return reasons;
		}

		/// <summary>
		/// Copies the ManualEnable and ManualDisable bits onto gates both lists share, with enable
		/// winning when both are set; later gates of baseReasons stay as they are.
		/// </summary>
		private static List<FilteringReason> MergeManualOverrides(List<FilteringReason> baseReasons, IReadOnlyList<FilteringReason>? existingReasons)
		{
			if (existingReasons is null || existingReasons.Count == 0) return baseReasons;

			int commonGateCount = Math.Min(baseReasons.Count, existingReasons.Count);
			for (int gateIndex = 0; gateIndex < commonGateCount; gateIndex++)
			{
				var manual = existingReasons[gateIndex] & (FilteringReason.ManualEnable | FilteringReason.ManualDisable);
				if (manual == (FilteringReason.ManualEnable | FilteringReason.ManualDisable)) manual = FilteringReason.ManualEnable;
				if (manual != FilteringReason.None) baseReasons[gateIndex] |= manual;
			}

			return baseReasons;
		}

		/// <summary>
		/// Gate count comes from the first point, so empty input throws. Points with shorter lists
		/// are skipped on gates they lack, through IsUsableRawGate.
		/// </summary>
		private static (List<float> mean, List<float> stdErr, List<int> usedGates) MeanAndStdErr(IReadOnlyList<FilteredRawPoint> values, double uniStd)
		{
			int gateCount = values.First().DBdt.Count;
			var lineMeans = new List<float>();
			var lineStdErrs = new List<float>();
			var usableRawCounts = new List<int>();

			for (int gateIndex = 0; gateIndex < gateCount; gateIndex++)
			{
				var lineValues = values
					.Where(p => IsUsableRawGate(p, gateIndex))
					.Select(p => p.DBdt[gateIndex]).ToList();

				// A gate with no usable values gets mean 0, error 0 and a used count of 0, which
				// BuildRestackedStation flags as NoUsableRaw.
				var (mean, std) = MeanAndStdErr(lineValues, uniStd);

				lineMeans.Add((float)mean);
				lineStdErrs.Add((float)std);
				usableRawCounts.Add(lineValues.Count);
			}
			return (lineMeans, lineStdErrs, usableRawCounts);
		}

		/// <summary>
		/// Ignores filter flags and stds and keeps any finite value on each gate; used counts are
		/// at least 1 even when a gate has no finite value.
		/// </summary>
		private static (List<float> mean, List<float> stdErr, List<int> usedGates) FallbackMeanAndStdErr(
			IReadOnlyList<FilteredRawPoint> values,
			double uniStd)
		{
			int gateCount = values.First().DBdt.Count;
			var lineMeans = new List<float>();
			var lineStdErrs = new List<float>();
			var usableRawCounts = new List<int>();

			for (int gateIndex = 0; gateIndex < gateCount; gateIndex++)
			{
				var lineValues = values
					.Where(point => gateIndex < point.DBdt.Count && float.IsFinite(point.DBdt[gateIndex]))
					.Select(point => point.DBdt[gateIndex])
					.ToList();

				var (mean, std) = MeanAndStdErr(lineValues, uniStd);

				lineMeans.Add((float)mean);
				lineStdErrs.Add((float)std);
				usableRawCounts.Add(Math.Max(1, lineValues.Count));
			}
			return (lineMeans, lineStdErrs, usableRawCounts);
		}

		/// <summary>
		/// Every gate gets NoUsableRaw plus either TooFewPoints or the union of the raw points'
		/// automatic reasons; TooFewPoints also replaces a union that IsEnabled accepts.
		/// </summary>
		private static List<FilteringReason> CombinedFilteringReasons(IReadOnlyList<FilteredRawPoint> values, int gateCount, bool tooFewUsableRaw)
		{
			var reasons = new List<FilteringReason>(gateCount);
			for (int gateIndex = 0; gateIndex < gateCount; gateIndex++)
			{
				var automaticReasons = tooFewUsableRaw
					? FilteringReason.TooFewPoints
					: RawAutomaticReasons(values, gateIndex);
				reasons.Add((automaticReasons.IsEnabled() ? FilteringReason.TooFewPoints : automaticReasons) |
					FilteringReason.NoUsableRaw);
			}
			return reasons;
		}

		/// <summary>
		/// Unions the flags of all points on one gate, leaving out NotCompleted and the manual
		/// bits, and skips points whose filter list is shorter than gateIndex + 1.
		/// </summary>
		private static FilteringReason RawAutomaticReasons(IReadOnlyList<FilteredRawPoint> values, int gateIndex)
		{
			var reasons = FilteringReason.None;
			foreach (var value in values)
			{
				if (gateIndex < value.Filtered.Count)
				{
					reasons |= value.Filtered[gateIndex] &
					           ~(FilteringReason.NotCompleted | FilteringReason.ManualEnable | FilteringReason.ManualDisable);
				}
			}
			return reasons;
		}

		/// <summary>
		/// True if any gate of the point passes IsEnabled, no matter whether its value is usable.
		/// </summary>
		private static bool HasEnabledGate(FilteredRawPoint point)
		{
			return point.Filtered.Any(filter => filter.IsEnabled());
		}

		/// <summary>
		/// A gate counts only if all three lists reach the index, its flags are enabled, its dBdt
		/// is finite and above MinimumUsableDbDt in magnitude, and its std is finite and positive.
		/// </summary>
		private static bool IsUsableRawGate(FilteredRawPoint point, int gateIndex)
		{
			if (gateIndex >= point.Filtered.Count ||
			    gateIndex >= point.DBdt.Count ||
			    gateIndex >= point.Std.Count)
			{
				return false;
			}

			if (!point.Filtered[gateIndex].IsEnabled())
			{
				return false;
			}

			var value = point.DBdt[gateIndex];
			var std = point.Std[gateIndex];
			return float.IsFinite(value) &&
			       Math.Abs(value) > MinimumUsableDbDt &&
			       float.IsFinite(std) &&
			       std > 0;
		}

		/// <summary>
		/// Non-finite or non-positive settings give 0.03, and smaller positive ones are raised to
		/// it: 0.01 gives 0.03, and 0.05 stays 0.05.
		/// </summary>
		private static double GetMinimumRelativeError(double configuredValue)
		{
			if (!double.IsFinite(configuredValue) || configuredValue <= 0)
			{
				return DefaultMinimumRelativeError;
			}

			return Math.Max(configuredValue, DefaultMinimumRelativeError);
		}

		/// <summary>
		/// Selects values by the enabled flag alone and weights each one by 1/(std·dBdt)², with std
		/// clamped to at least 1e-6.
		/// </summary>
		private static (List<float> mean, List<float> stdErr, List<int> usedGates) WeightedMeanAndStdErr(IReadOnlyList<FilteredRawPoint> values, double uniStd)
		{
			int gateCount = values.First().DBdt.Count;
			var lineMeans = new List<float>();
			var lineStdErrs = new List<float>();
			var usableRawCounts = new List<int>();

			for (int gateIndex = 0; gateIndex < gateCount; gateIndex++)
			{
				var lineValues = values
					.Where(p => p.Filtered[gateIndex].IsEnabled())
					.Select(p => p.DBdt[gateIndex]).ToList();
				
				// Example: std 0.05 and dBdt 2e-9 give a product of 1e-10 and a weight of 1e20.
				var lineWeights = values
					.Where(p => p.Filtered[gateIndex].IsEnabled())
					.Select(p => 1.0 / Math.Pow(Math.Max(p.Std[gateIndex],1e-6) * p.DBdt[gateIndex],2.0)).ToList();
				
				var (mean, std) = WeightedMeanAndStdErr(lineValues, lineWeights, uniStd);

				lineMeans.Add((float)mean);
				lineStdErrs.Add((float)std);
				usableRawCounts.Add(lineValues.Count);
			}
			return (lineMeans, lineStdErrs, usableRawCounts);
		}
	}
}
