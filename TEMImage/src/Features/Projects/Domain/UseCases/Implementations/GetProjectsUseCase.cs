/*
 * Returns every project the repository's GetAllAsync yields. It passes the default token, so the
 * load cannot be cancelled through here and exceptions reach the caller.
 */
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations
{
    public class GetProjectsUseCase : IGetProjectsUseCase
    {
        private readonly IProjectRepository _repository;

        public GetProjectsUseCase(IProjectRepository repository)
        {
            _repository = repository;
        }

        public Task<IReadOnlyList<Project>> ExecuteAsync() => _repository.GetAllAsync(default);
    }
}
