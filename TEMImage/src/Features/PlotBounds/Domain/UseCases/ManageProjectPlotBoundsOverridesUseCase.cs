/*
 * Reads, saves and clears a project's manual axis bound overrides through the repository. Each
 * call first checks IsConnected. Without a connection, the read returns null and the writes log a
 * warning and return without throwing. Callers therefore cannot tell from the return value whether
 * a write was stored.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.PlotBounds.Domain.Entities;
using TEMImage.Features.PlotBounds.Domain.Interfaces;

namespace TEMImage.Features.PlotBounds.Domain.UseCases;

internal sealed class ManageProjectPlotBoundsOverridesUseCase
{
    private readonly IPlotBoundsRepository _repository;
    private readonly ILogger<ManageProjectPlotBoundsOverridesUseCase> _logger;

    public ManageProjectPlotBoundsOverridesUseCase(
        IPlotBoundsRepository repository,
        ILogger<ManageProjectPlotBoundsOverridesUseCase> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public async Task<ProjectPlotBoundsOverridesDomain?> TryGetOverridesAsync(
        int projectId,
        CancellationToken ct = default)
    {
        if (!_repository.IsConnected)
        {
            return null;
        }

        return await _repository.TryGetOverridesAsync(projectId, ct);
    }

    public async Task SetOverridesAsync(
        int projectId,
        ProjectPlotBoundsOverridesDomain overrides,
        CancellationToken ct = default)
    {
        if (!_repository.IsConnected)
        {
            _logger.LogWarning("Axis bound overrides for project {ProjectId} were not saved: no database is connected", projectId);
            return;
        }

        // The success message is logged only after the upsert completes. If the upsert throws,
        // nothing is logged here.
        await _repository.UpsertOverridesAsync(projectId, overrides, ct);
        _logger.LogInformation("Saved axis bound overrides for project {ProjectId}", projectId);
    }

    public async Task ClearOverridesAsync(int projectId, CancellationToken ct = default)
    {
        if (!_repository.IsConnected)
        {
            _logger.LogWarning("Axis bound overrides for project {ProjectId} were not cleared: no database is connected", projectId);
            return;
        }

        await _repository.ClearOverridesAsync(projectId, ct);
        _logger.LogInformation("Cleared axis bound overrides for project {ProjectId}", projectId);
    }
}
