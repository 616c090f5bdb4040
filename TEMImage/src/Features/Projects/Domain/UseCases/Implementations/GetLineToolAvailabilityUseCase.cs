/*
 * Passes a project id and cancellation token straight to the repository and returns its line tool
 * availability value unchanged. No checks, logging or error handling are added here.
 */
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations
{
    public class GetLineToolAvailabilityUseCase : IGetLineToolAvailabilityUseCase
    {
        private readonly IProjectRepository _repository;

        public GetLineToolAvailabilityUseCase(IProjectRepository repository)
        {
            _repository = repository;
        }

        public Task<LineToolAvailability> ExecuteAsync(int projectId, CancellationToken ct = default)
            => _repository.GetLineToolAvailabilityAsync(projectId, ct);
    }
}
