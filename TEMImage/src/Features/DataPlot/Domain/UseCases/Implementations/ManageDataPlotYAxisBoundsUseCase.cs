/*
 * Loads, sets and clears the Y-axis bounds of the data plot through the bounds service. Each
 * method checks its input first and returns DataPlotBoundsState.Empty instead of calling the
 * service when the project id is zero or below. Setting custom bounds also needs two finite
 * numbers with the maximum strictly above the minimum. Custom bounds are set and cleared for one
 * moment at a time, while loading returns the whole state.
 */
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;

public sealed class ManageDataPlotYAxisBoundsUseCase : IManageDataPlotYAxisBoundsUseCase
{
    private readonly IDataPlotBoundsService _boundsService;

    public ManageDataPlotYAxisBoundsUseCase(IDataPlotBoundsService boundsService)
    {
        _boundsService = boundsService;
    }

    public async Task<DataPlotBoundsState> LoadAsync(
        int projectId,
        CancellationToken ct = default)
    {
        if (projectId <= 0)
        {
            return DataPlotBoundsState.Empty;
        }

        // The service either returns stored bounds or calculates them, so the caller gets a state
        // either way for a valid project.
        return await _boundsService.GetOrCalculateAsync(projectId, ct);
    }

    public async Task<DataPlotBoundsState> SetCustomAsync(
        int projectId,
        MomentType moment,
        double customMin,
        double customMax,
        CancellationToken ct = default)
    {
        // Invalid ranges are turned into Empty rather than thrown. For example, min 5 and max 5,
        // min 10 and max 2, or a NaN or infinite value all return Empty.
        if (projectId <= 0
            || !double.IsFinite(customMin)
            || !double.IsFinite(customMax)
            || customMax <= customMin)
        {
            return DataPlotBoundsState.Empty;
        }

        return await _boundsService.SetCustomAsync(projectId, moment, customMin, customMax, ct);
    }

    public async Task<DataPlotBoundsState> ClearCustomAndRecalculateAsync(
        int projectId,
        MomentType moment,
        CancellationToken ct = default)
    {
        if (projectId <= 0)
        {
            return DataPlotBoundsState.Empty;
        }

        // Removes the custom range for this one moment and lets the service recompute bounds from
        // the data.
        return await _boundsService.ClearCustomAndRecalculateAsync(projectId, moment, ct);
    }
}
