/*
 * Fetches a project's gate summary from the repository, with one shortcut for invalid ids.
 */
using TEMImage.Features.GateProcessing.Domain.Entities;
using TEMImage.Features.GateProcessing.Domain.Interfaces;
using TEMImage.Features.GateProcessing.Domain.UseCases.Interfaces;

namespace TEMImage.Features.GateProcessing.Domain.UseCases.Implementations;

public sealed class GetGateSummaryUseCase : IGetGateSummaryUseCase
{
    private readonly IGateProcessingRepository _repository;

    public GetGateSummaryUseCase(IGateProcessingRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public Task<ProjectGateSummary> ExecuteAsync(int projectId, CancellationToken cancellationToken = default)
    {
        // A non-positive id returns an empty summary instead of throwing, unlike the flip and
        // filter use cases. That summary has no lines, zero low and high counts and a false flag.
        if (projectId <= 0)
            return Task.FromResult(new ProjectGateSummary(Array.Empty<LineSoundingTally>(), 0, 0, false));

        return _repository.GetGateSummaryAsync(projectId, cancellationToken);
    }
}
