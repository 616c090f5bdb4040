/*
 * Declares filtering of selected data plot gates within a project, with a disable flag choosing
 * the direction.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.DataPlot.Domain.Entities;

namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface IDataPlotFilteringService
{
    Task FilterGates(long projectId, IReadOnlyCollection<DataPlotPointFilterTarget> selectedGates, bool disable, CancellationToken cancellationToken = default);
}
