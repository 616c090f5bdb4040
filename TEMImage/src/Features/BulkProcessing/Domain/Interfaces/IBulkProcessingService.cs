/*
 * Declares bulk operations over a project: listing projects to choose from, fetching a gate
 * summary, and two edits over plot sections. FlipAsync and SetFilteringAsync both take a list of
 * sections and a moment filter and return a LineProcessingResult; SetFilteringAsync adds the gates
 * and a disable flag.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.BulkProcessing.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BulkProcessing.Domain.Interfaces;

public interface IBulkProcessingService
{
    Task<IReadOnlyList<ProjectChoice>> GetProjectsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle a missing summary.
    /// </summary>
    Task<AdvancedGateSummary?> GetGateSummaryAsync(
        int projectId,
        CancellationToken cancellationToken = default);

    Task<LineProcessingResult> FlipAsync(
        int projectId,
        IReadOnlyList<PlotSection> groups,
        MomentFilter moments,
        CancellationToken cancellationToken = default);

    Task<LineProcessingResult> SetFilteringAsync(
        int projectId,
        IReadOnlyList<PlotSection> groups,
        MomentFilter moments,
        IReadOnlyList<int> gates,
        bool disable,
        CancellationToken cancellationToken = default);
}
