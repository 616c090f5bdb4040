/*
 * Maps the reprocessing pipeline's three steps onto the boolean-filtering and data-stacking
 * contracts: raw filtering by file, stacking by file and station filtering by project. Every call
 * is tagged with the source "Reprocessing".
 */
using TEMImage.Features.BooleanFiltering.Settings;
using TEMImage.Features.DataStacking.Settings;
using TEMImage.Features.Reprocessing.Domain.Interfaces;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Contracts.DataStacking;

namespace TEMImage.Features.Reprocessing.Service;

/// <summary>
/// Adapts the cross-boundary pipeline contracts (filtering/stacking run against
/// the settings passed in) to the Reprocessing-local ports.
/// </summary>
public sealed class ReprocessingPipelineAdapter : IReprocessingPipeline
{
    private readonly IBooleanFilteringContract _booleanFiltering;
    private readonly IDataStackingImportContract _stacking;

    public ReprocessingPipelineAdapter(
        IBooleanFilteringContract booleanFiltering,
        IDataStackingImportContract stacking)
    {
        _booleanFiltering = booleanFiltering;
        _stacking = stacking;
    }

    public Task FilterRawAsync(long fileId, FilterSettings filterSettings, CancellationToken ct = default)
        => _booleanFiltering.FilterRawAsync(fileId, filterSettings, "Reprocessing", ct);

    /// <summary>
    /// Unpacks StackingSettings into named contract arguments: MinDistanceThreshold becomes
    /// soundingDistance, while MinRawPerStation and MinimumRelativeError keep their names.
    /// preserveManualStationFilters is passed on, and it is true unless the caller overrides it.
    /// </summary>
    public Task StackFilteredRawDataAsync(
        long fileId,
        StackingSettings stacking,
        CancellationToken ct = default,
        bool preserveManualStationFilters = true)
        => _stacking.StackFilteredRawData(
            fileId,
            soundingDistance: stacking.MinDistanceThreshold,
            minRawPerStation: stacking.MinRawPerStation,
            minimumRelativeError: stacking.MinimumRelativeError,
            source: "Reprocessing",
            ct: ct,
            preserveManualStationFilters: preserveManualStationFilters);

    /// <summary>
    /// Unlike the two file-level steps above, this one works at project level and passes the
    /// project id to FilterStationAsync.
    /// </summary>
    public Task FilterStationsAsync(long projectId, FilterSettings filterSettings, CancellationToken ct = default)
        => _booleanFiltering.FilterStationAsync(projectId, filterSettings, "Reprocessing", ct);
}
