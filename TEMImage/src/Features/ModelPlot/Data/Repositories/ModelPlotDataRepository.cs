/*
 * Reads station-model rows for a model plot from the database, turns them into plot models with
 * resistivity layers, elevations, profile coordinates and optional latitude/longitude, and answers
 * the range, run and timestamp queries the plot needs. Section queries go through a small per-key
 * snapshot cache, which is used only when the database service is also a connection handler that
 * accepts a change subscription. Table changes, database path changes and database closing all
 * clear that cache, bump a generation counter and raise CacheInvalidated. Section lists and a
 * run's first section come from the shared section service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Database.LINQ;

namespace TEMImage.Features.ModelPlot.Data.Repositories;

public class ModelPlotDataRepository : Features.ModelPlot.Domain.Interfaces.IModelPlotDataRepository
{
	private readonly Shared.Database.Interfaces.IDatabaseService _db;
	private readonly Shared.Sections.ISectionService _sectionService;
	/// <summary>
	/// Optional; every log call is null-conditional, so a missing logger only silences warnings.
	/// </summary>
	private readonly Microsoft.Extensions.Logging.ILogger<ModelPlotDataRepository>? _logger;

	// Change subscription source for section-cache invalidation. Sources are
	// unique per call site (not per repository instance).
	private const string ChangeSubscriberSource = "ModelPlot.DataRepository.ChangeWatcher";
	/// <summary>
	/// A different source string from ChangeSubscriberSource, so the cache's own subscription and
	/// the ones made through SubscribeToModelChanges are registered separately.
	/// </summary>
	private const string CacheInvalidationSource = "ModelPlot.DataRepository.SectionCache";
	/// <summary>
	/// With capacity 4, storing a fifth distinct key evicts the oldest stored key.
	/// </summary>
	private const int SectionCacheCapacity = 4;

	// Cache key covers everything the query's filter inputs are sensitive to.
	private readonly record struct SectionCacheKey(
		long InversionRunId,
		bool IsSection,
		double From,
		double To,
		long? LineId,
		long LineNumber);

	// Snapshot cache of StationModelTables per section query, evicted in
	// insertion order once the capacity is exceeded.
	private readonly Dictionary<SectionCacheKey, List<Shared.Database.Tables.StationModelTable>> _sectionCache = new();
	/// <summary>
	/// Holds the same keys as _sectionCache in the order they were stored, because a key is
	/// enqueued only when TryAdd actually inserted it.
	/// </summary>
	private readonly Queue<SectionCacheKey> _sectionCacheOrder = new();
	/// <summary>
	/// Fixed in the constructor; when false, every section call goes to the database and the cache
	/// fields stay empty.
	/// </summary>
	private readonly bool _sectionCacheEnabled;
	private readonly object _sectionCacheLock = new();
	/// <summary>
	/// Incremented on each clear, so a query that read the counter before a clear can tell its
	/// result is stale and skip storing it.
	/// </summary>
	private long _sectionCacheGeneration;

	public ModelPlotDataRepository(TEMImage.Shared.Database.Interfaces.IDatabaseService db,
		TEMImage.Shared.Sections.ISectionService sectionService,
		Microsoft.Extensions.Logging.ILogger<ModelPlotDataRepository>? logger = null)
	{
		_db = db;
		_sectionService = sectionService;
		_logger = logger;
		// Runs once, so whether the cache is used is decided for the lifetime of this instance.
		_sectionCacheEnabled = TryHookSectionCacheInvalidation();
	}

	// Fired after the section cache has been cleared.
	public event Action? CacheInvalidated;

	// Returns true when the database service is a connection handler, the
	// change subscription was registered and the path-changed / closed events
	// are hooked. Only then is the section cache used.
	private bool TryHookSectionCacheInvalidation()
	{
		// Only a connection handler exposes the path-changed and closed events needed to empty the
		// cache when the database itself is swapped.
		if (_db is not Shared.Database.Interfaces.IDbConnectionHandler handler) return false;

		// If subscribing throws, the events are left unhooked and the cache stays off, so stale
		// rows cannot be served.
		try
		{
			_db.SubscribeToChanges<Shared.Database.Tables.StationModelTable>(
				CacheInvalidationSource,
				_ => ClearSectionCache());
		}
		catch (Exception ex)
		{
			_logger?.LogWarning(ex, "Station-model section cache disabled: change subscription failed");
			return false;
		}

		// A new path or a closed database makes every cached row list meaningless, so both clear
		// the cache just like a table change.
		handler.OnDatabasePathChanged += _ => ClearSectionCache();
		handler.OnDatabaseClosed += ClearSectionCache;
		return true;
	}

	private void ClearSectionCache()
	{
		// The dictionary, queue and generation change together under one lock, so readers never
		// see them out of step.
		lock (_sectionCacheLock)
		{
			_sectionCache.Clear();
			_sectionCacheOrder.Clear();
			_sectionCacheGeneration++;
		}

		// Raised after the lock is released, so handlers run without holding it.
		CacheInvalidated?.Invoke();
	}

	public async Task<Shared.UI.Plot.ModelPlot.Entities.StationPlotModel?> GetModelByIdAsync(
		long stationModelId,
		CancellationToken cancellationToken = default)
	{
		var record = await _db.Query<Shared.Database.Tables.StationModelTable>()
			.FirstOrDefaultAsync(m => m.ModelId == stationModelId, cancellationToken);

		// No row with that ModelId gives null; a found row is mapped with the default line-profile
		// preference and no GPS lookup.
		if (record == null) return null;

		return MapToStationPlotModel(record);
	}

	public async Task<IEnumerable<Shared.UI.Plot.ModelPlot.Entities.StationPlotModel>> GetModelsBySectionAsync(
		Shared.Types.PlotSection section,
		long inversionRunId,
		CancellationToken cancellationToken = default)
	{
		// Scoped to a single run. The WHERE filter is driven by the
		// PlotSection content:
		//   profile  -> GlobalProfileCoordinate range
		//   line     -> LineId when present, otherwise LineNumber
		var cacheKey = new SectionCacheKey(
			inversionRunId,
			section.IsSection,
			section.From,
			section.To,
			section.LineId,
			section.LineNumber);

		// Stays null on a cache miss or when caching is off, which sends control into the database
		// branch below.
		List<Shared.Database.Tables.StationModelTable>? records = null;
		long cacheGeneration = 0;
		if (_sectionCacheEnabled)
		{
			lock (_sectionCacheLock)
			{
				_sectionCache.TryGetValue(cacheKey, out records);
				// Captured in the same lock as the lookup, so it shows the cache state the miss
				// was observed in.
				cacheGeneration = _sectionCacheGeneration;
			}
		}

		if (records == null)
		{
			var query = _db.Query<Shared.Database.Tables.StationModelTable>()
				.Where(m => m.InversionId == inversionRunId);

			// The profile range is half-open: with From 0 and To 100, a station at 100 is excluded
			// and falls into the section starting at 100.
			if (section.IsSection)
				query = query.Where(m =>
					m.GlobalProfileCoordinate >= section.From &&
					m.GlobalProfileCoordinate < section.To);
			else if (section.LineId.HasValue)
				query = query.Where(m => m.LineId == section.LineId.Value);
			else
				query = query.Where(m => m.LineNumber == section.LineNumber);

			// Awaited outside the lock, so a clear can happen while this query runs; the
			// generation check below handles that.
			records = await query.ToListAsync(cancellationToken);

			if (_sectionCacheEnabled)
			{
				lock (_sectionCacheLock)
				{
					// A changed generation means a clear happened during the query, so the result
					// is not stored; TryAdd fails when a concurrent caller stored the same key
					// first, and then nothing is enqueued.
					if (cacheGeneration == _sectionCacheGeneration && _sectionCache.TryAdd(cacheKey, records))
					{
						_sectionCacheOrder.Enqueue(cacheKey);
						// Drops the oldest keys until at most SectionCacheCapacity remain, for
						// example removing the first of five stored keys.
						while (_sectionCacheOrder.Count > SectionCacheCapacity)
							_sectionCache.Remove(_sectionCacheOrder.Dequeue());
					}
				}
			}
		}

		// Returning here also keeps records[0] below from being read on an empty list.
		if (records.Count == 0) return [];

		// Line views place stations by their per-line ordinal; profile sections keep the global
		// ordinal so stations from different lines share one axis.
		var preferLineProfile = !section.IsSection;
		// Mapping builds new plot models on every call, so the latitude/longitude writes below
		// never touch the cached row list.
		var models = records.Select(r => MapToStationPlotModel(r, preferLineProfile)).ToList();

		// The project, and therefore the EPSG code, is taken from the first row only.
		await ApplyGpsLocationsAsync(models, records[0].ProjectId, cancellationToken);

		return models;
	}

	public Task<IReadOnlyList<Shared.Types.PlotSection>> GetProjectSectionsAsync(long projectId,
		Shared.Sections.SectionNavigationMode mode, CancellationToken cancellationToken = default,
		double? distanceMeters = null)
	{
		// Delegates to the shared section service.
		return _sectionService.GetProjectSectionsAsync(projectId, mode, distanceMeters,
			true, false, cancellationToken);
	}

	private async Task ApplyGpsLocationsAsync(IReadOnlyList<Shared.UI.Plot.ModelPlot.Entities.StationPlotModel> models,
		long projectId, CancellationToken cancellationToken)
	{
		// Nothing to place, so the project lookup is skipped.
		if (models.Count == 0)
			return;

		// Without a valid project EPSG code no lat/long can be derived.
		var epsg = await _db.Query<Shared.Database.Tables.ProjectsTable>()
			.Where(p => p.ProjectId == projectId)
			.Select(p => p.EPSG)
			.FirstOrDefaultAsync(cancellationToken);

		// Codes of zero or below cannot name a projection, so lat/long stays unset on every model.
		if (epsg <= 0)
			return;

		Shared.Calculations.CoordinateTransform transform;
		try
		{
			// Building the transform can throw for a code it cannot resolve; that is logged and
			// the models are returned without lat/long.
			transform = new Shared.Calculations.CoordinateTransform(
				Shared.Calculations.CoordinateTransform.EPSG(epsg),
				Shared.Calculations.CoordinateTransform.LatLng);
		}
		catch (Exception ex)
		{
			_logger?.LogWarning(ex, "Could not build a lat/long transform for project {ProjectId} EPSG {Epsg}", projectId, epsg);
			return;
		}

		foreach (var model in models)
		{
			// Skip non-finite and unset (0,0) coordinates, and discard
			// non-finite transform output.
			if (!double.IsFinite(model.XCoordinate) || !double.IsFinite(model.YCoordinate))
				continue;
			// Exactly (0,0) is treated as an unset position rather than a real point.
			if (model.XCoordinate == 0 && model.YCoordinate == 0)
				continue;

			// The transform returns the easting-like value first, so longitude comes before
			// latitude.
			var (lon, lat) = transform.Transform(model.XCoordinate, model.YCoordinate);

			if (!double.IsFinite(lat) || !double.IsFinite(lon))
				continue;

			model.Latitude = lat;
			model.Longitude = lon;
		}
	}

	/// <summary>
	/// Unlike GetModelsBySectionAsync, a line section here filters by LineNumber even when LineId
	/// is set.
	/// </summary>
	public async Task<(double? DoiMin, double? DoiMax)> GetDoiMinMax(long projectId, Shared.Types.PlotSection? section = null,
		CancellationToken cancellationToken = default)
	{
		// Range across ALL inversion runs in the project, not scoped to one
		// run. With a section, the filter is the profile range for profile
		// sections and the line number otherwise.
		var query = _db.Query<Shared.Database.Tables.StationModelTable>()
			.Where(m => m.ProjectId == projectId);

		// Without a section the range spans every model row in the project.
		if (section == null)
			return await query.MinMaxAsync(
				s => s.DOI,
				cancellationToken);

		if (section.IsSection)
			query = query.Where(m =>
				m.GlobalProfileCoordinate >= section.From &&
				m.GlobalProfileCoordinate < section.To);
		else
			query = query.Where(m => m.LineNumber == section.LineNumber);

		return await query.MinMaxAsync(
			s => s.DOI,
			cancellationToken);
	}

	public async Task<(double? ProfileMin, double? ProfileMax)> GetProfileMinMax(long projectId,
		Shared.Types.PlotSection? section = null,
		CancellationToken cancellationToken = default)
	{
		// Returns the Profile (station-index) range across ALL inversion runs
		// in the project - same convention as GetDoiMinMax.
		//
		// Returns null/null when no rows match; callers apply their own
		// fallback (e.g. section bounds).
		var query = _db.Query<Shared.Database.Tables.StationModelTable>()
			.Where(m => m.ProjectId == projectId);

		if (section == null)
		{
			// Prefer the per-line ordinal for rows assigned to a line.
			// Fall back to the global ordinal if there are none.
			var ranged = await query.Where(m => m.LineId.HasValue).MinMaxAsync(
				s => s.LineProfileCoordinate ?? s.GlobalProfileCoordinate,
				cancellationToken);

			// A null minimum means no line-assigned rows matched, since any matching row yields a
			// value from the coalesced expression.
			if (ranged.Item1.HasValue) return ranged;

			// No line-keyed rows; use the project-wide span.
			return await query.MinMaxAsync(
				s => s.GlobalProfileCoordinate,
				cancellationToken);
		}

		if (section.IsSection)
			query = query.Where(m =>
				m.GlobalProfileCoordinate >= section.From &&
				m.GlobalProfileCoordinate < section.To);
		else
			query = query.Where(m => m.LineNumber == section.LineNumber);

		return await query.MinMaxAsync(
			s => s.LineProfileCoordinate ?? s.GlobalProfileCoordinate,
			cancellationToken);
	}

	public async Task<(double? ElevationMin, double? ElevationMax)> GetElevationMinMax(long projectId,
		Shared.Types.PlotSection? section = null,
		CancellationToken cancellationToken = default)
	{
		// Z axis range across ALL inversion runs in the project; filter
		// scoped the same way as GetDoiMinMax.
		var query = _db.Query<Shared.Database.Tables.StationModelTable>()
			.Where(m => m.ProjectId == projectId);

		// Uses DigitalElevation, else UtmZ, with no finiteness check and no Elevation fallback,
		// unlike ResolveElevation used for plotting.
		if (section == null)
			return await query.MinMaxAsync(
				s => s.DigitalElevation ?? s.UtmZ,
				cancellationToken);

		if (section.IsSection)
			query = query.Where(m =>
				m.GlobalProfileCoordinate >= section.From &&
				m.GlobalProfileCoordinate < section.To);
		else
			query = query.Where(m => m.LineNumber == section.LineNumber);

		return await query.MinMaxAsync(
			s => s.DigitalElevation ?? s.UtmZ,
			cancellationToken);
	}

	public async Task<IEnumerable<Shared.UI.Plot.ModelPlot.Entities.StationPlotModel>> GetModelsByStationStackAsync(
		long stationStackId,
		long? inversionRunId = null,
		CancellationToken cancellationToken = default)
	{
		// Matches models whose UsedStations list contains the stack id, across all runs unless a
		// run id is given.
		var query = _db.Query<Shared.Database.Tables.StationModelTable>()
			.Where(m => m.UsedStations.Contains(stationStackId));

		if (inversionRunId.HasValue)
			query = query.Where(m => m.InversionId == inversionRunId.Value);

		var records = await query.ToListAsync(cancellationToken);
		// These list queries map with the per-line ordinal preferred and do not fill in
		// latitude/longitude.
		if (records.Count == 0) return [];

		return records.Select(r => MapToStationPlotModel(r)).ToList();
	}

	public async Task<IEnumerable<Shared.UI.Plot.ModelPlot.Entities.StationPlotModel>> GetModelsByLineAsync(
		long lineId,
		long? inversionRunId = null,
		CancellationToken cancellationToken = default)
	{
		var query = _db.Query<Shared.Database.Tables.StationModelTable>()
			.Where(m => m.LineId == lineId);

		if (inversionRunId.HasValue)
			query = query.Where(m => m.InversionId == inversionRunId.Value);

		var records = await query.ToListAsync(cancellationToken);
		if (records.Count == 0) return [];

		return records.Select(r => MapToStationPlotModel(r)).ToList();
	}

	public async Task<IEnumerable<Shared.UI.Plot.ModelPlot.Entities.StationPlotModel>> GetModelsByProjectAsync(
		long projectId,
		long? inversionRunId = null,
		CancellationToken cancellationToken = default)
	{
		var query = _db.Query<Shared.Database.Tables.StationModelTable>()
			.Where(m => m.ProjectId == projectId);

		if (inversionRunId.HasValue)
			query = query.Where(m => m.InversionId == inversionRunId.Value);

		var records = await query.ToListAsync(cancellationToken);
		if (records.Count == 0) return [];

		return records.Select(r => MapToStationPlotModel(r)).ToList();
	}

	public async Task<IReadOnlyList<Features.ModelPlot.Domain.Entities.ModelInversionRunInfo>> GetInversionRunsForContextAsync(
		long projectId,
		Shared.Types.PlotSection section,
		CancellationToken cancellationToken = default)
	{
		// Context = project + section. Two steps:
		//   1. Discover the distinct InversionIds in the scoped model rows.
		//   2. Pull those runs' metadata.
		var scoped = _db.Query<Shared.Database.Tables.StationModelTable>()
			.Where(m => m.ProjectId == projectId);

		if (section.IsSection)
			scoped = scoped.Where(m =>
				m.GlobalProfileCoordinate >= section.From &&
				m.GlobalProfileCoordinate < section.To);
		else if (section.LineId.HasValue)
			scoped = scoped.Where(m => m.LineId == section.LineId.Value);
		else
			scoped = scoped.Where(m => m.LineNumber == section.LineNumber);

		// Step 1 runs as a distinct projection, so each run id appears once however many stations
		// it has.
		var distinctIds = await scoped
			.Select(m => m.InversionId)
			.Distinct()
			.ToListAsync(cancellationToken);

		if (distinctIds.Count == 0)
			return [];

		// Finished runs only, most recently finished first.
		var rows = await _db.Query<Shared.Database.Tables.InversionRunTable>()
			.Where(r => r.ProjectId == projectId)
			.Where(r => r.InversionRunFinishedAt != null)
			.Where(r => distinctIds.Contains(r.InversionRunId))
			.OrderByDescending(r => r.InversionRunFinishedAt)
			.Select(r => new
			{
				r.InversionRunId,
				r.InversionRunName,
				r.InversionRunCreateAt,
				r.InversionRunFinishedAt
			})
			.ToListAsync(cancellationToken);

		// A blank or whitespace name is replaced, for example run 42 becomes "Inversion 42"; other
		// names are trimmed.
		return rows
			.Select(r => new Features.ModelPlot.Domain.Entities.ModelInversionRunInfo(
				r.InversionRunId,
				string.IsNullOrWhiteSpace(r.InversionRunName)
					? $"Inversion {r.InversionRunId}"
					: r.InversionRunName.Trim(),
				r.InversionRunCreateAt,
				r.InversionRunFinishedAt))
			.ToList();
	}

	public IDisposable SubscribeToModelChanges(Action<bool> handler)
	{
		ArgumentNullException.ThrowIfNull(handler);

		// Wraps the caller's handler so an exception it throws is logged instead of escaping into
		// the database service's notification.
		Action<bool> callback = dbChanged =>
		{
			try
			{
				handler(dbChanged);
			}
			catch (Exception ex)
			{
				_logger?.LogWarning(ex, "Model plot change handler threw");
			}
		};

		try
		{
			// A failed subscription is only logged; the caller still gets a disposable, whose
			// unsubscribe is then attempted anyway.
			_db.SubscribeToChanges<Shared.Database.Tables.StationModelTable>(ChangeSubscriberSource, callback);
		}
		catch (Exception ex)
		{
			_logger?.LogWarning(ex, "Unable to subscribe to station model changes");
		}

		// Unsubscribes the same wrapper instance that was subscribed, which the source plus
		// callback pair identifies.
		return new Shared.Utilities.DisposableAction(() =>
		{
			try
			{
				_db.UnsubscribeToChanges<Shared.Database.Tables.StationModelTable>(ChangeSubscriberSource, callback);
			}
			catch (Exception ex)
			{
				_logger?.LogWarning(ex, "Unable to unsubscribe from station model changes");
			}
		});
	}

	public async Task<DateTime?> GetLatestModelTimestampAsync(
		long projectId,
		int? lineId,
		int? lineNumber,
		CancellationToken cancellationToken = default)
	{
		var query = _db.Query<Shared.Database.Tables.StationModelTable>()
			.Where(m => m.ProjectId == projectId);

		// lineId takes precedence over lineNumber; with neither, the latest time across the whole
		// project is returned.
		if (lineId.HasValue)
			query = query.Where(m => m.LineId == lineId.Value);
		else if (lineNumber.HasValue)
			query = query.Where(m => m.LineNumber == lineNumber.Value);

		return await query
			.OrderByDescending(m => m.Time)
			.Select(m => (DateTime?)m.Time)
			.FirstOrDefaultAsync(cancellationToken);
	}

	public Task<Shared.Types.PlotSection?> GetFirstSectionForInversionAsync(
		long projectId,
		long inversionRunId,
		CancellationToken cancellationToken = default)
	{
		// Delegates to the shared section service.
		return _sectionService.GetFirstInversionSectionAsync(projectId, inversionRunId, cancellationToken);
	}

	// With preferLineProfile set, rows that belong to a line use the per-line
	// profile ordinal for X; otherwise the global profile ordinal is used.
	private Shared.UI.Plot.ModelPlot.Entities.StationPlotModel MapToStationPlotModel(
		Shared.Database.Tables.StationModelTable record,
		bool preferLineProfile = true)
	{
		// One layer per resistivity; when Thicknesses is shorter, the extra layers get thickness
		// 0, for example three resistivities and two thicknesses leave the last layer at 0.
		var layers = new List<Shared.UI.Plot.ModelPlot.Entities.ResistivityLayer>();
		for (int i = 0; i < record.Resistivities.Count; i++)
		{
			layers.Add(new Shared.UI.Plot.ModelPlot.Entities.ResistivityLayer
			{
				Resistivity = record.Resistivities[i],
				Thickness = i < record.Thicknesses.Count ? record.Thicknesses[i] : 0
			});
		}

		var dataFit = record.DataFit;
		var lineNumber = record.LineNumber;
		var time = record.Time;

		// ProfileCoordinate uses the per-line ordinal only when preferred and the row has a
		// LineId, falling back to the global ordinal when that ordinal is null.
		return new Shared.UI.Plot.ModelPlot.Entities.StationPlotModel
		{
			ModelId = record.ModelId,
			XCoordinate = record.UtmX,
			YCoordinate = record.UtmY,
			ZCoordinate = ResolveElevation(record),
			ProfileCoordinate = preferLineProfile && record.LineId.HasValue
				? record.LineProfileCoordinate ?? record.GlobalProfileCoordinate
				: record.GlobalProfileCoordinate,
			DOI = record.DOI,
			DataFit = dataFit,
			StationNumber = record.StationNumber,
			LineNumber = lineNumber,
			Layers = layers,
			Time = time
		};
	}

	/// <summary>
	/// Resolve the elevation to plot a model at.
	/// Prefer DigitalElevation, fall back to UtmZ, then Elevation; the first
	/// finite value wins, otherwise 0.
	/// </summary>
	private static double ResolveElevation(Shared.Database.Tables.StationModelTable model)
	{
		// Example: DigitalElevation null, UtmZ NaN and Elevation 12.5 resolve to 12.5.
		if (model.DigitalElevation is { } de && !double.IsNaN(de) && !double.IsInfinity(de))
			return de;
		if (!double.IsNaN(model.UtmZ) && !double.IsInfinity(model.UtmZ))
			return model.UtmZ;
		if (!double.IsNaN(model.Elevation) && !double.IsInfinity(model.Elevation))
			return model.Elevation;
		return 0.0;
	}

	private class ModelResult
	{
		public double[]? Res { get; set; }
		public double[]? Thk { get; set; }
	}

	private class ModelJsonData
	{
		/// <summary>
		/// Binds the JSON key "Model_result" to this property; the other properties bind by their
		/// own names.
		/// </summary>
		[System.Text.Json.Serialization.JsonPropertyName("Model_result")]
		public ModelResult? ModelResult { get; set; }
		public double? DataFit { get; set; }
		public int? LineNum { get; set; }
	}

}
