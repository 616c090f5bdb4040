/*
 * Declares the use case that returns auxiliary metrics for a project, optionally narrowed to one
 * plot section.
 */
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.AuxPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.AuxPlot.Domain.UseCases.Interfaces;

public interface IGetAuxiliaryMetricsUseCase
{
    Task<AuxMetrics> ExecuteAsync(int projectId, PlotSection? section = null, CancellationToken ct = default);
}
