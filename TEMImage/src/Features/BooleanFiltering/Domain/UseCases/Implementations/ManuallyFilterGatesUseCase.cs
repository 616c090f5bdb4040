/*
 * Applies a user's manual enable or disable of gates to stored raw or station points, then brings
 * dependent data back in line. Each call rejects mixed raw/station selections and raw data of
 * legacy-import projects. It loads the points, lets Filters flip the chosen gates, and re-runs the
 * minimum-gates check on station points. Only points that actually changed are saved. For raw
 * data, the stations containing those points are then restacked. Enabling also restacks, file by
 * file, any changed raw points that belong to no station, and afterwards refilters stations and
 * rebuilds line memberships.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BooleanFiltering.Domain.UseCases.Implementations;

public class ManuallyFilterGatesUseCase : IManuallyFilterGatesUseCase
{
    private readonly IBooleanFilteringRepository _repo;
    private readonly IBooleanFilteringStackingService _stackingService;
    private readonly ILogger<ManuallyFilterGatesUseCase> _logger;
    private readonly IProcessingSettingsProvider _settingsProvider;
    private readonly IFilterUseCase _filter;

    public ManuallyFilterGatesUseCase(
        IBooleanFilteringRepository repo,
        IBooleanFilteringStackingService stackingService,
        ILogger<ManuallyFilterGatesUseCase> logger,
        IProcessingSettingsProvider settingsProvider,
        IFilterUseCase filter)
    {
        _stackingService = stackingService;
        _logger = logger;
        _repo = repo;
        _settingsProvider = settingsProvider;
        _filter = filter;
    }

    /// <summary>
    /// Returns whether the project is a legacy import, but throws for raw data of such projects.
    /// Station data of a legacy project passes through, and the caller still receives true.
    /// </summary>
    private async Task<bool> CheckForLegacyImport(
        long projectId,
        SourceType dataSource,
        CancellationToken ct)
    {
        bool isLegacy = await _repo.IsLegacyImportProjectAsync(projectId, ct);
        if (isLegacy && dataSource == SourceType.RawStack)
        {
            _logger.LogInformation(
                "Refused to manually filter raw data of legacy import project {ProjectId}",
                projectId);

            throw new ManualFilteringNotSupportedException("Raw data of an imported workspace cannot be manually filtered.");
        }

        return isLegacy;
    }

    /// <summary>
    /// The order is: validate, load, change, save, then restack. Nothing is written to the
    /// repository until every selected point has been processed.
    /// </summary>
    public async Task EnableGatesAsync(
        long projectId,
        IReadOnlyList<FilterGates> data,
        IMinimumGatesFilterSettings settings,
        CancellationToken ct = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));
        // An empty selection returns before any repository call is made.
        if (data.Count == 0)
            return;

        var dataIds = data.Select(x => x.DataId).ToList();

        // The first item's source decides which repository query loads the points. A selection
        // holding both RawStack and Station items is rejected rather than partly processed.
        var dataSource = data[0].Source;
        if (data.Any(x => x.Source != dataSource))
        {
            _logger.LogError(
                "Cannot enable gates in project {ProjectId}: selection of {Count} items mixes raw and station data",
                projectId, data.Count);
            throw new ArgumentException("Failed to disable/enable gates as selection was invalid");
        }
        
        bool isLegacy = await CheckForLegacyImport(projectId, dataSource, ct);

        IReadOnlyList<SavableFilterPoint> points;
        if (dataSource == SourceType.RawStack)
            points = await _repo.GetRawPointsAsync(dataIds, ct);
        else
            points = await _repo.GetStationPointsAsync(dataIds, ct);

        var changedPoints = new List<SavableFilterPoint>();
        foreach (var point in points)
        {
            // If the same DataId appears twice in the selection, only the first entry's gate
            // indices are used.
            var g = data.FirstOrDefault(x => x.DataId == point.DataId);
            if (g != null)
            {
                var changed = Filters.ManualEnable(point, g.GateIndices, ct);
                // Points whose gates were already in the requested state are neither refiltered
                // nor saved.
                if (!changed) continue;

                // Changing a station's enabled gates can change the outcome of its minimum-gates
                // check, so that check is re-run before saving.
                if (point.IsStation)
                    Filters.FilterMinimumGates(point, settings, ct);

                changedPoints.Add(point);
            }
            else
            {
                _logger.LogWarning(
                    "Point {DataId} loaded from the database matches no selected item; skipping it",
                    point.DataId);
            }
        }

        // If no gate actually changed, nothing is saved or restacked.
        if (changedPoints.Count == 0)
            return;

        // For station data this stays empty, which skips both the settings lookup and the file
        // restack below.
        var orphanRawIds = Array.Empty<long>() as IReadOnlyList<long>;
        IReadOnlyList<long> affectedStations;
        if (dataSource == SourceType.RawStack)
        {
            var changedRawIds = changedPoints.Select(p => p.DataId).ToList();
            affectedStations = await _repo.GetStationsAffectedAsync(changedRawIds, ct);
            orphanRawIds = await _repo.GetRawIdsWithoutStationAsync(changedRawIds, ct);
        }
        else
            affectedStations = changedPoints.Select(p => p.DataId).ToList();

        _logger.LogDebug(
            "Enabling gates on {PointCount} points in project {ProjectId}, affecting {StationCount} stations",
            changedPoints.Count, projectId, affectedStations.Count);

        // Settings are only resolved when orphan raw points exist, and that same condition guards
        // every later processing! dereference. Project settings are used first, with application
        // settings as the fallback.
        ProcessingSettings? processing = null;
        if (orphanRawIds.Count > 0)
        {
            processing = await _repo.GetProcessingSettingsAsync(projectId, ct);
            processing ??= _settingsProvider.BuildFromApplicationSettings();
        }

        // Saving happens for both sources. Only raw data goes on to restacking.
        await _repo.SetFilterReason(changedPoints, source: null, ct);

        if (dataSource == SourceType.Station)
            return;

        if (isLegacy)
            return;

        // Restacks only the stations that contain changed raw points.
        if (affectedStations.Count > 0)
            await _stackingService.RestackStationsAsync(affectedStations, ct);

        // Raw points with no station cannot be restacked through a station, so the files they came
        // from are restacked instead.
        if (orphanRawIds.Count > 0)
        {
            var fileIds = await _repo.GetFileIdsForRawAsync(orphanRawIds, ct);
            _logger.LogInformation(
                "{RawCount} enabled raw soundings belong to no station in project {ProjectId}; restacking {FileCount} file(s)",
                orphanRawIds.Count, projectId, fileIds.Count);

            // Once the first restack has been attempted, the clean-up (station refiltering +
            // line membership rebuild) is performed whether the restack succeeds or not.
            var rebuildAttempted = false;

            // rebuildAttempted is set just before each file restack. If fileIds is empty, or
            // cancellation fires before the first restack, the clean-up in the finally block is
            // skipped. Once any restack has started, the clean-up runs even if a later file
            // throws.
            try
            {
                foreach (var fileId in fileIds)
                {
                    ct.ThrowIfCancellationRequested();
                    rebuildAttempted = true;
                    await _stackingService.RestackFileAsync(fileId, processing!, ct);
                }
            }
            finally
            {
                if (rebuildAttempted)
                {
                    try
                    {
                        // CancellationToken.None is used explicitly, to guarantee the clean-up
                        // runs even if the caller's token was cancelled.
                        await _filter.FilterStationAsync(
                            projectId,
                            processing!.Filtering,
                            null,
                            CancellationToken.None);
                    }
                    finally
                    {
                        // Runs even if the refiltering above failed.
                        await _stackingService.RebuildLineMembershipsAsync(projectId, CancellationToken.None);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Works like EnableGatesAsync, with the same validation, legacy check, change detection and
    /// saving. It has no orphan-raw handling, so the only follow-up is restacking the affected
    /// stations.
    /// </summary>
    public async Task DisableGatesAsync(
        long projectId,
        IReadOnlyList<FilterGates> data,
        IMinimumGatesFilterSettings settings,
        CancellationToken ct = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));
        if (data.Count == 0)
            return;

        var dataIds = data.Select(x => x.DataId).ToList();

        var dataSource = data[0].Source;
        if (data.Any(x => x.Source != dataSource))
        {
            _logger.LogError(
                "Cannot disable gates in project {ProjectId}: selection of {Count} items mixes raw and station data",
                projectId, data.Count);
            throw new ArgumentException("Failed to disable/enable gates as selection was invalid");
        }
        
        bool isLegacy = await CheckForLegacyImport(projectId, dataSource, ct);
        
        IReadOnlyList<SavableFilterPoint> points;
        if (dataSource == SourceType.RawStack)
            points = await _repo.GetRawPointsAsync(dataIds, ct);
        else
            points = await _repo.GetStationPointsAsync(dataIds, ct);

        // Only points whose gate state really changed are collected here. Points loaded from the
        // database that match no selected item are logged and left untouched.
        var changedPoints = new List<SavableFilterPoint>();
        foreach (var point in points)
        {
            var g = data.FirstOrDefault(x => x.DataId == point.DataId);
            if (g != null)
            {
                var changed = Filters.ManualDisable(point, g.GateIndices, ct);
                if (!changed) continue;

                if (point.IsStation)
                    Filters.FilterMinimumGates(point, settings, ct);

                changedPoints.Add(point);
            }
            else
            {
                _logger.LogWarning(
                    "Point {DataId} loaded from the database matches no selected item; skipping it",
                    point.DataId);
            }
        }

        if (changedPoints.Count == 0)
            return;

        IReadOnlyList<long> affectedStations;
        if (dataSource == SourceType.RawStack)
        {
            var changedRawIds = changedPoints.Select(p => p.DataId).ToList();
            affectedStations = await _repo.GetStationsAffectedAsync(changedRawIds, ct);
        }
        else
            affectedStations = changedPoints.Select(p => p.DataId).ToList();

        _logger.LogDebug(
            "Disabling gates on {PointCount} points in project {ProjectId}, affecting {StationCount} stations",
            changedPoints.Count, projectId, affectedStations.Count);

        await _repo.SetFilterReason(changedPoints, source: null, ct);

        if (dataSource == SourceType.Station)
            return;
        
        // If none of the changed raw points belongs to a station, there is nothing to restack.
        if (affectedStations.Count == 0)
            return;
        
        if (isLegacy)
            return;

        await _stackingService.RestackStationsAsync(affectedStations, ct);
    }

}
