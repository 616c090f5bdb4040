/*
 * Declares bounds handling for the data plot per project: getting or calculating bounds, setting a
 * custom range for one moment, or clearing it and recalculating. Each call returns the resulting
 * DataPlotBoundsState.
 */
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface IDataPlotBoundsService
{
    Task<DataPlotBoundsState> GetOrCalculateAsync(int projectId, CancellationToken ct = default);
    Task<DataPlotBoundsState> SetCustomAsync(int projectId, MomentType moment, double customMin, double customMax, CancellationToken ct = default);
    Task<DataPlotBoundsState> ClearCustomAndRecalculateAsync(int projectId, MomentType moment, CancellationToken ct = default);
}
