/*
 * Declares applying a sign flip to selected data plot targets within one project.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.DataPlot.Domain.Entities;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

public interface IFlipSignUseCase
{
    Task ApplyAsync(int projectId, IReadOnlyCollection<DataPlotPointFilterTarget> targets, CancellationToken cancellationToken = default);
}
