/*
 * Single-call use case that fetches the ProjectGateSummary of a project asynchronously.
 */
using TEMImage.Features.GateProcessing.Domain.Entities;

namespace TEMImage.Features.GateProcessing.Domain.UseCases.Interfaces;

public interface IGetGateSummaryUseCase
{
    Task<ProjectGateSummary> ExecuteAsync(
        int projectId,
        CancellationToken cancellationToken = default);
}
