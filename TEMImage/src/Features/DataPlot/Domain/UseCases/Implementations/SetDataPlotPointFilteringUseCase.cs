/*
 * Checks a filtering request and passes the targets and the disable flag to the filtering
 * service's FilterGates. A project id of zero or below throws. An empty target collection returns
 * without calling the service.
 */
using System.Collections.Generic;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;

/// <summary>
/// Sets or clears filtering on one or more plot points via <see cref="IDataPlotFilteringService"/>.
/// </summary>
public sealed class SetDataPlotPointFilteringUseCase : ISetDataPlotPointFilteringUseCase
{
    private readonly IDataPlotFilteringService _filteringService;

    public SetDataPlotPointFilteringUseCase(IDataPlotFilteringService filteringService)
    {
        _filteringService = filteringService;
    }

    public async Task ApplyAsync(
        int projectId,
        IReadOnlyCollection<DataPlotPointFilterTarget> targets,
        bool disable,
        CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(projectId));
        }

        if (targets.Count == 0)
        {
            return;
        }

        // The disable flag is forwarded unchanged, so the service decides what true and false do
        // to each target.
        await _filteringService.FilterGates(projectId, targets, disable, cancellationToken);
    }
}
