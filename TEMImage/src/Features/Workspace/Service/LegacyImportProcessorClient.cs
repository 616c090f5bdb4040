using System;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Contracts.DataStacking;

namespace TEMImage.Features.Workspace.Service;

/// <summary>
/// Runs, for an import or migration, the filtering and stacking steps and contributes
/// the later share of overall progress: filter the file's raw data through
/// <see cref="IBooleanFilteringContract.FilterRawAsync"/>, stack it through
/// <see cref="IDataStackingImportContract.StackFilteredRawData"/>, then filter the
/// project's stations through <see cref="IBooleanFilteringContract.FilterStationAsync"/>.
/// Failures of these steps propagate as the operation's failure.
/// </summary>
public sealed class LegacyImportProcessorClient : ILegacyImportProcessor
{
    private readonly IBooleanFilteringContract _filtering;
    private readonly IDataStackingImportContract _stacking;

    public LegacyImportProcessorClient(IBooleanFilteringContract filtering, IDataStackingImportContract stacking)
    {
        _filtering = filtering;
        _stacking = stacking;
    }

    /// <summary>
    /// Steps run strictly in order. Stacking reads the filtered raw data, and station filtering
    /// runs last for the whole project.
    /// </summary>
    public async Task ProcessImportedDataAsync(long projectId, long fileId, string source,
        IProgress<(double progress, string message)>? progress = null, CancellationToken ct = default)
    {
        // Contributes the share of progress from 0.7 up towards the 1.0 total.
        progress?.Report((0.7, Resources.Workspace_MigrationFilteringRaw));
        // Cancellation or an exception here stops the remaining steps, and the exception
        // propagates to the caller.
        await _filtering.FilterRawAsync(fileId, source, ct);

        // Progress points 0.7, 0.8 and 0.92 are reported before each step starts. Nothing here
        // reports 1.0, so the caller completes the bar.
        progress?.Report((0.8, Resources.Workspace_MigrationStacking));
        await _stacking.StackFilteredRawData(fileId, source, ct);

        progress?.Report((0.92, Resources.Workspace_MigrationFilteringStations));
        await _filtering.FilterStationAsync(projectId, source, ct);
    }
}
