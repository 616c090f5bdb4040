/*
 * Declares loading, overriding and resetting y-axis bounds for a project, with the same signatures
 * as the bounds service except that loading is named LoadAsync. Custom bounds are set and cleared
 * per moment, and each call returns the state.
 */
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

public interface IManageDataPlotYAxisBoundsUseCase
{
    Task<DataPlotBoundsState> LoadAsync(int projectId, CancellationToken ct = default);
    Task<DataPlotBoundsState> SetCustomAsync(int projectId, MomentType moment, double customMin, double customMax, CancellationToken ct = default);
    Task<DataPlotBoundsState> ClearCustomAndRecalculateAsync(int projectId, MomentType moment, CancellationToken ct = default);
}
