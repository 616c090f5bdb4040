/*
 * Declares a sign flip applied to selected data plot targets within one project.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.DataPlot.Domain.Entities;

namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface IDataPlotGateProcessing
{
    Task FlipSignAsync(int projectId, IReadOnlyCollection<DataPlotPointFilterTarget> targets, CancellationToken cancellationToken = default);
}
