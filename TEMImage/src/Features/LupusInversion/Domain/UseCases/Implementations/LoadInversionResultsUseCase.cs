/*
 * Checks whether models already exist for the run, builds the output path from the run name and
 * start time, reads the JSON through ILupusJsonUseCase and saves its model results. All outcomes,
 * including exceptions, come back as an Error value rather than being thrown. Once models are
 * stored, a later call returns success without reading the file again.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;

/// <summary>
/// Loads an inversion run's JSON output and persists the resulting models, unless models
/// are already stored for the run.
/// </summary>
public class LoadInversionResultsUseCase : ILoadInversionResultsUseCase
{
    private readonly ILupusJsonUseCase _lupusJsonUseCase;
    private readonly ILupusInversionRepository _repository;
    private readonly IInversionPaths _inversionPaths;
    private readonly Microsoft.Extensions.Logging.ILogger<LoadInversionResultsUseCase> _logger;

    public LoadInversionResultsUseCase(
        ILupusJsonUseCase lupusJsonUseCase,
        ILupusInversionRepository repository,
        IInversionPaths inversionPaths,
        Microsoft.Extensions.Logging.ILogger<LoadInversionResultsUseCase> logger)
    {
        _lupusJsonUseCase = lupusJsonUseCase;
        _repository = repository;
        _inversionPaths = inversionPaths;
        _logger = logger;
    }

    public async Task<Error> TryLoadInversionResultsAsync(
        long projectId,
        long inversionRunId,
        string inversionName,
        DateTime startTime,
        CancellationToken ct = default)
    {
        try
        {
            // Models are already stored for this run; nothing new to persist.
            if (await _repository.GetModelCountForInversionAsync(inversionRunId, ct) != 0)
            {
                _logger.LogDebug("Inversion run {InversionRunId} already has stored models; not loading its output again",
                    inversionRunId);
                return Error.None();
            }

            // The path depends on both name and start time; a missing file surfaces here as a null
            // result, because LupusJsonUseCase logs it and returns null.
            var expectedFilePath = _inversionPaths.GetOutputPath(inversionName, startTime);
            var result = await _lupusJsonUseCase.ReadLupusOutputAsync(expectedFilePath, ct);
            if (result != null)
            {
                await _repository.SaveInversionResultAsync(projectId, inversionRunId, result.ModelResults, ct);
                _logger.LogDebug("Stored {ModelCount} models of inversion run {InversionRunId}",
                    result.ModelResults.Count, inversionRunId);
            }
            // Null covers a missing file, a null deserialization and any read error caught inside
            // the reader, and all of them are reported as this one failure.
            if (result == null)
            {
                return Error.Failure(
                    $"Failed to load inversion results for inversion run {inversionRunId}");
            }
        }
        catch (Exception ex)
        {
            // Errors from the count query, the path builder or the save are logged and returned as
            // a failure carrying the exception; cancellation is caught here too and reported the
            // same way.
            _logger.LogError(ex, "Failed to load/save inversion results for inversion run {InversionRunId}",
                inversionRunId);
            return Error.Failure(
                $"Failed to load/save inversion results for inversion run {inversionRunId}",
                ex);
        }

        return Error.None();
    }
}
