/*
 * Saves a whole Project entity through the repository with the default cancellation token. No
 * validation, logging or error handling is added, so repository exceptions reach the awaiting
 * caller.
 */
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations
{
    public class UpdateProjectUseCase : IUpdateProjectUseCase
    {
        private readonly IProjectRepository _projectRepository;

        public UpdateProjectUseCase(IProjectRepository projectRepository)
        {
            _projectRepository = projectRepository;
        }

        public async Task ExecuteAsync(Project project)
        {
            await _projectRepository.SaveAsync(project, default);
        }
    }
}
