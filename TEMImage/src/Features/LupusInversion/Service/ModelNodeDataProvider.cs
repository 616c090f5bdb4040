/*
 * Serves inversion-run and model-coordinate data from the repository to other features through
 * shared DTOs. The run list is filtered down to finished runs and mapped to InversionRunInfoDto.
 * Model counts, renaming and change subscriptions are passed straight to the repository.
 * Coordinates are mapped field by field into ModelCoordinateDto.
 */
using System.Collections.Generic;
using System.Linq;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.LupusInversion.Service;

/// <summary>
/// Service provider for model node data from LupusInversion feature.
/// </summary>
public sealed class ModelNodeDataProvider : IModelNodeDataContract
{
    private readonly ILupusInversionRepository _repository;

    public ModelNodeDataProvider(ILupusInversionRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<InversionRunInfoDto>> GetAllInversionRunsAsync(CancellationToken ct = default)
    {
        var runs = await _repository.GetAllInversionRunsAsync(ct);
        // Only Finished runs are listed, so queued, running, cancelled and failed runs never
        // appear to callers.
        var finishedRuns = runs.Where(r => r.State == InversionRunState.Finished);

        // HasModels is set to true for every listed run without checking the count; callers get
        // the real number from GetModelCountForInversionAsync.
        return finishedRuns
            .Select(r => new InversionRunInfoDto(
                r.InversionId,
                r.ProjectId,
                r.InversionName,
                HasModels: true,
                r.StartTime,
                0)) // ModelCount wird separat abgerufen
            .ToList();
    }

    public Task<int> GetModelCountForInversionAsync(long inversionRunId, CancellationToken ct = default)
    {
        return _repository.GetModelCountForInversionAsync(inversionRunId, ct);
    }

    public Task<bool> RenameInversionRunAsync(long inversionRunId, string newName, CancellationToken ct = default)
    {
        return _repository.RenameInversionRunAsync(inversionRunId, newName, ct);
    }

    /// <summary>
    /// The IDisposable comes from the repository, and disposing it is how the caller ends the
    /// subscription.
    /// </summary>
    public IDisposable SubscribeToInversionRunChanges(Action handler)
    {
        return _repository.SubscribeToInversionRunChanges(handler);
    }

    public async Task<IReadOnlyList<ModelCoordinateDto>> GetModelCoordinatesForInversionAsync(long inversionRunId, CancellationToken ct = default)
    {
        var coordinates = await _repository.GetModelCoordinatesForInversionAsync(inversionRunId, ct);
        // ToList materializes the mapping before returning, so callers get a finished list and not
        // a deferred query.
        return coordinates
            .Select(c => new ModelCoordinateDto(
                c.ModelId,
                c.InversionId,
                c.UtmX,
                c.UtmY,
                c.UtmZ,
                c.LineNumber,
                c.StationNumber,
                c.Epsg))
            .ToList();
    }
}
