/*
 * Asks the data-stacking contract to restack given stations or a whole raw file after manual
 * filter changes, and asks the line-memberships contract to rebuild memberships for a project.
 * Each stacking request carries the same fixed source label, and file restacks take their
 * thresholds from the stacking part of the supplied processing settings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Features.DataStacking.Settings;
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Contracts.LineIntervals;
using TEMImage.Shared.Processing;

namespace TEMImage.Features.BooleanFiltering.Service;

public sealed class BooleanFilteringStackingService : IBooleanFilteringStackingService
{
    /// <summary>
    /// Label passed as the source argument on every stacking request made by this class.
    /// </summary>
    private const string SourceName = "BooleanFilteringManualFilter";

    private readonly IDataStackingImportContract _stackingContract;
    private readonly IRebuildLineMembershipsContract _memberships;
    /// <summary>
    /// Optional; the null-conditional calls below simply skip logging when no logger was supplied.
    /// </summary>
    private readonly ILogger<BooleanFilteringStackingService>? _logger;

    public BooleanFilteringStackingService(
        IDataStackingImportContract stackingContract,
        IRebuildLineMembershipsContract memberships,
        ILogger<BooleanFilteringStackingService>? logger = null)
    {
        _stackingContract = stackingContract;
        _memberships = memberships;
        _logger = logger;
    }

    public async Task RestackStationsAsync(
        IReadOnlyCollection<long> stationIds,
        CancellationToken cancellationToken = default)
    {
        // An empty id set returns without logging or calling the stacking contract.
        if (stationIds.Count == 0)
        {
            return;
        }

        _logger?.LogDebug("Requesting restack for {StationCount} sounding-plot stations", stationIds.Count);

        await _stackingContract.StackStationsAsync(stationIds, SourceName, cancellationToken).ConfigureAwait(false);
    }

    public async Task RestackFileAsync(long fileId, ProcessingSettings settings, CancellationToken cancellationToken = default)
    {
        _logger?.LogDebug("Requesting restack of file {FileId} after a manual filter change", fileId);
        // Only the stacking section is used: its distance threshold, minimum raw count per station
        // and minimum relative error are forwarded as separate arguments.
        StackingSettings stackingSettings = settings.Stacking;
        await _stackingContract.StackFilteredRawDataWithSettingsAsync(
            fileId,
            stackingSettings.MinDistanceThreshold,
            stackingSettings.MinRawPerStation,
            stackingSettings.MinimumRelativeError,
            SourceName,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the contract's task directly instead of awaiting it, so no extra async state machine
    /// is created here.
    /// </summary>
    public Task RebuildLineMembershipsAsync(long projectId, CancellationToken cancellationToken = default)
    {
        return _memberships.RebuildAfterRestackAsync(projectId, cancellationToken);
    }
}
