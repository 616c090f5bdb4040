/*
 * Loads station models for a section, gives section lists, and works out per-project plot bounds
 * from repository min/max queries. Bounds are padded and snapped outward to multiples of 5. They
 * are cached per project in one of two dictionaries, chosen by whether an inversion run id is
 * given. A single lock guards both dictionaries. The repository's CacheInvalidated event empties
 * both, so the next request queries again. The repository queries run outside the lock.
 */
using TEMImage.Features.ModelPlot.Domain.Entities;
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Sections;
using TEMImage.Shared.UI.Plot.ModelPlot.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.ModelPlot.Domain.UseCases.Implementations;

public class PlotModelsUseCase : IPlotModelsUseCase
{
    private readonly IModelPlotDataRepository repository;
    /// <summary>
    /// Bounds are keyed by project only. This cache holds bounds computed without an inversion run;
    /// bounds that include the depth of investigation are kept apart.
    /// </summary>
    private readonly Dictionary<long, ModelPlotProjectBounds> _projectBoundsCache = new();
    /// <summary>
    /// Used when an inversion run id is passed; the key is still the project id, so any run of a
    /// project hits the same entry.
    /// </summary>
    private readonly Dictionary<long, ModelPlotProjectBounds> _projectBoundsWithDoiCache = new();
    /// <summary>
    /// Guards both dictionaries; it is held only around reads and writes, never across an await.
    /// </summary>
    private readonly object _projectBoundsCacheLock = new();

    public PlotModelsUseCase(IModelPlotDataRepository repository)
    {
        this.repository = repository;
        // Ties the bounds caches to the repository's own cache, so stale bounds are dropped
        // whenever the repository invalidates.
        repository.CacheInvalidated += ClearProjectBoundsCache;
    }

    private void ClearProjectBoundsCache()
    {
        lock (_projectBoundsCacheLock)
        {
            _projectBoundsCache.Clear();
            _projectBoundsWithDoiCache.Clear();
        }
    }

    public async Task<IEnumerable<StationPlotModel>> ExecuteAsync(PlotSection section, long inversionRunId, CancellationToken cancellationToken = default)
    {
        // Passes straight through to the repository.
        return await repository.GetModelsBySectionAsync(section, inversionRunId, cancellationToken);
    }

    public async Task<ModelPlotProjectBounds?> GetBoundsAsync(long projectId, long? inversionRunId = null)
    {
        var cacheKey = projectId;
        // The run id only chooses the cache and turns on depth padding; its value itself is never
        // sent to the repository.
        var boundsCache = inversionRunId.HasValue ? _projectBoundsWithDoiCache : _projectBoundsCache;

        lock (_projectBoundsCacheLock)
        {
            // An entry that fails IsValid is not returned but rebuilt and overwritten below.
            if (boundsCache.TryGetValue(cacheKey, out var cached) && cached.IsValid)
            {
                return cached;
            }
        }

        // Stays 0 when there is no run id or DoiMax is null, so the lower elevation is not
        // extended.
        var maxDoi = 0.0;

        if (inversionRunId.HasValue)
        {
            var doiMinMax = await repository.GetDoiMinMax(projectId);
            var maxDoiValue = doiMinMax.DoiMax;
            if (maxDoiValue.HasValue)
            {
                maxDoi = maxDoiValue.Value;
            }
        }

        var profileMinMax = await repository.GetProfileMinMax(projectId);
        double? minimumX = profileMinMax.ProfileMin;
        double? maximumX = profileMinMax.ProfileMax;

        var elevationMinMax = await repository.GetElevationMinMax(projectId);
        var elevationMin = elevationMinMax.ElevationMin;
        var elevationMax = elevationMinMax.ElevationMax;

        // If any extreme is missing, the method returns null without caching, so every later call
        // queries again.
        if (!minimumX.HasValue || !maximumX.HasValue || !elevationMin.HasValue || !elevationMax.HasValue)
        {
            return null;
        }

        // A single-point profile (min equal to max) is widened by 5 on each side before snapping.
        if (!(maximumX > minimumX))
        {
            minimumX = minimumX - 5.0;
            maximumX = maximumX + 5.0;
        }

        // Snaps outward to multiples of 5, for example 12.3 to 47.1 becomes 10 to 50.
        var profileMin = Math.Floor(minimumX.Value / 5.0) * 5.0;
        var profileMax = Math.Ceiling(maximumX.Value / 5.0) * 5.0;

        if (!(profileMax > profileMin))
        {
            profileMin -= 5.0;
            profileMax += 5.0;
        }

        // Pads the bottom by 1.5 times the deepest DOI: an elevation minimum of 100 with DOI 40
        // gives 100 - 60 = 40.
        var elevationMinimum = elevationMin.Value - (maxDoi * 1.5);
        var elevationMaximum = elevationMax.Value;

        if (!(elevationMaximum > elevationMinimum))
        {
            elevationMinimum -= 5.0;
            elevationMaximum += 5.0;
        }

        // Snaps outward as for the profile: 40 stays 40, while a maximum of 213.2 becomes 215.
        var elevationMinInterval = Math.Floor(elevationMinimum / 5.0) * 5.0;
        var elevationMaxInterval = Math.Ceiling(elevationMaximum / 5.0) * 5.0;

        if (!(elevationMaxInterval > elevationMinInterval))
        {
            elevationMinInterval -= 5.0;
            elevationMaxInterval += 5.0;
        }

        var result = new ModelPlotProjectBounds(
            ProfileMin: profileMin,
            ProfileMax: profileMax,
            ElevationMin: elevationMinInterval,
            ElevationMax: elevationMaxInterval
        );

        lock (_projectBoundsCacheLock)
        {
            // Two concurrent misses may both compute; the later write replaces the earlier one.
            boundsCache[cacheKey] = result;
        }

        return result;
    }

    public Task<IReadOnlyList<PlotSection>> GetProjectSectionsAsync(
        long projectId,
        SectionNavigationMode mode,
        double? distanceMeters = null)
        => repository.GetProjectSectionsAsync(projectId, mode, default, distanceMeters);
}
