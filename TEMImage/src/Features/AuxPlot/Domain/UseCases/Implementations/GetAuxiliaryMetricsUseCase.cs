using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.AuxPlot.Domain.Interfaces;
using TEMImage.Features.AuxPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.AuxPlot.Domain.UseCases.Implementations;

/// <summary>Retrieves auxiliary metric series for a project.</summary>
public sealed class GetAuxiliaryMetricsUseCase(IAuxPlotRepository repo) : IGetAuxiliaryMetricsUseCase
{
    /// <summary>Retrieve all auxiliary metric series, optionally filtered by <paramref name="section"/>.</summary>
    public Task<Entities.AuxMetrics> ExecuteAsync(int projectId, PlotSection? section = null, CancellationToken ct = default)
        => repo.GetMetricsAsync(projectId, section, ct);
}
