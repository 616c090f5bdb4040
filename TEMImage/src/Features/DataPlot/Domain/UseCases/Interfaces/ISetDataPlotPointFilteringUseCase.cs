/*
 * Declares setting filtering on selected data plot targets within a project, with a disable flag
 * choosing the direction.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.DataPlot.Domain.Entities;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

public interface ISetDataPlotPointFilteringUseCase
{
    Task ApplyAsync(int projectId, IReadOnlyCollection<DataPlotPointFilterTarget> targets, bool disable, CancellationToken cancellationToken = default);
}
