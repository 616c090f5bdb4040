/*
 * Declares access to auxiliary metrics per project, with an optional section filter, plus a way to
 * clear a cache.
 */
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.AuxPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.AuxPlot.Domain.Interfaces;

public interface IAuxPlotRepository
{
    Task<AuxMetrics> GetMetricsAsync(int projectId, PlotSection? section = null, CancellationToken ct = default);

    void ClearCache();
}
