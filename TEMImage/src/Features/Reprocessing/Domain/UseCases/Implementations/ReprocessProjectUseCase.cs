/*
 * Reprocesses one project end to end, or restacks it after a line assignment change, and both
 * paths use one private routine. A full reprocess filters the raw data and stacks each file with
 * the caller's settings, filters the stations, and then saves those settings. A restack skips raw
 * filtering and saving, keeps manual station filters, and uses the project's stored settings or a
 * fallback. All database work runs in one transaction, and line memberships are rebuilt only after
 * it commits.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Reprocessing.Domain.Interfaces;
using TEMImage.Features.Reprocessing.Domain.UseCases.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Processing;

namespace TEMImage.Features.Reprocessing.Domain.UseCases.Implementations;

/// <summary>
/// Domain orchestration for reprocessing one project: recomputes the raw filters
/// and stacking for every file under the current <see cref="ProcessingSettings"/>,
/// then re-derives the sounding station values. The one place that composes
/// <see cref="IReprocessingPipeline"/>'s per-file primitives, so the full reprocess
/// and the line-assignment restack run the same pipeline.
/// </summary>
public class ReprocessProjectUseCase : IReprocessProjectUseCase
{
    private readonly IReprocessRepository _repository;
    private readonly IReprocessingPipeline _pipeline;
    private readonly ILineMembershipRebuilder _rebuildMemberships;
    private readonly ILogger<ReprocessProjectUseCase> _logger;

    public ReprocessProjectUseCase(
        IReprocessRepository repository,
        IReprocessingPipeline pipeline,
        ILineMembershipRebuilder rebuildMemberships,
        ILogger<ReprocessProjectUseCase> logger)
    {
        _repository = repository;
        _pipeline = pipeline;
        _rebuildMemberships = rebuildMemberships;
        _logger = logger;
    }

    private static readonly TimingMetric ReprocessMetric = new(
        nameof(Reprocessing),
        "project_reprocess",
        "Reprocessed project {ProjectId}");

    /// <summary>
    /// Restack timing logs at Debug. Its message takes a second value, the settings source.
    /// </summary>
    private static readonly TimingMetric RestackMetric = new(
        nameof(Reprocessing),
        "line_assignment_restack",
        "Restacked project {ProjectId} after a line assignment change using {SettingsSource} processing settings",
        LogLevel.Debug);

    public async Task ReprocessAsync(
        long projectId,
        ProcessingSettings settings,
        IProgress<ReprocessProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Reprocessing project {ProjectId}", projectId);

        var reprocessTiming = ReprocessMetric.Start();

        try
        {
            // A full reprocess turns raw filtering on and saves the given settings as the
            // project's settings.
            await ProcessAsync(projectId, settings, filterRaw: true, persistSettings: true, progress, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Reprocessing of project {ProjectId} was cancelled after {ElapsedMs} ms", projectId, reprocessTiming.ElapsedMs);
            // Cancellation is logged with the elapsed time and rethrown, so no completion timing
            // is logged. Other exceptions propagate without either log.
            throw;
        }

        reprocessTiming.Log(_logger, projectId);
    }

    public async Task RestackAfterLineAssignmentAsync(
        long projectId,
        ProcessingSettings fallbackSettings,
        CancellationToken cancellationToken = default)
    {
        var restackTiming = RestackMetric.Start();

        // Stored settings take priority, so a restack uses what the last full reprocess saved. The
        // fallback applies only when none are stored.
        var storedSettings = await _repository.GetProcessingSettings(projectId, cancellationToken);
        var settings = storedSettings ?? fallbackSettings;
        await ProcessAsync(projectId, settings, filterRaw: false, persistSettings: false, progress: null, cancellationToken);
        // This argument fills {SettingsSource} in the restack message.
        restackTiming.Log(_logger, projectId, storedSettings is null ? "application" : "stored project");
    }

    // Atomic so a failed file rolls back the rest of the run instead of leaving
    // raw and station values derived from mixed settings.
    private async Task ProcessAsync(
        long projectId,
        ProcessingSettings settings,
        bool filterRaw,
        bool persistSettings,
        IProgress<ReprocessProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Because of await using, the transaction is disposed only when the method returns, which
        // is after the membership rebuild.
        await using var transaction = await _repository.BeginTransactionAsync(cancellationToken);
        try
        {
            progress?.Report(new ReprocessProgress(ReprocessStage.LoadingFiles, 0, 0, 0));

            var fileIds = await _repository.GetFileIds(projectId, cancellationToken);
            // An empty project is only logged. The loop does nothing, but station filtering and
            // settings saving still run and commit.
            if (fileIds.Count == 0)
            {
                _logger.LogWarning("Reprocess requested for project {ProjectId} but it has no files", projectId);
            }

            // The files share 80% of the progress range. For example, four files give 0.2 each, so
            // percent reaches 0.8 before station filtering reports 0.85. With zero files the step
            // is 0, which avoids a division by zero.
            var perFile = fileIds.Count > 0 ? 0.8 / fileIds.Count : 0.0;
            var percent = 0.0;
            int index = 0;

            foreach (var fileId in fileIds)
            {
                // Checked before each file. The throw lands in the catch and rolls back all work
                // done so far.
                cancellationToken.ThrowIfCancellationRequested();

                if (filterRaw)
                {
                    // index + 1 reports the current file as a 1-based position out of the total.
                    progress?.Report(new ReprocessProgress(ReprocessStage.FilteringRaw, percent, index + 1, fileIds.Count));
                    await _pipeline.FilterRawAsync(fileId, settings.Filtering, cancellationToken);
                }

                progress?.Report(new ReprocessProgress(ReprocessStage.StackingRaw, percent, index + 1, fileIds.Count));
                // A restack (filterRaw false) asks the pipeline to keep manual station filters,
                // but a full reprocess does not.
                await _pipeline.StackFilteredRawDataAsync(fileId, settings.Stacking, cancellationToken, preserveManualStationFilters: !filterRaw);
                percent += perFile;
                index++;
            }

            // Stages after the loop report fixed fractions with zero file counts.
            progress?.Report(new ReprocessProgress(ReprocessStage.FilteringStations, 0.85, 0, 0));
            await _pipeline.FilterStationsAsync(projectId, settings.Filtering, cancellationToken);

            if (persistSettings)
            {
                progress?.Report(new ReprocessProgress(ReprocessStage.SavingSettings, 0.95, 0, 0));
                await _repository.SetProcessingSettings(projectId, settings, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception)
        {
            // Any failure, including cancellation, discards the whole run before the exception is
            // rethrown.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        // Cancellation does not undo a committed reprocess, so the line
        // memberships must rebuild even if the caller cancels now
        await _rebuildMemberships.RebuildAfterRestackAsync(projectId, CancellationToken.None);
        // Complete is reported only after the rebuild has finished.
        progress?.Report(new ReprocessProgress(ReprocessStage.Complete, 1, 0, 0));
    }
}
