/*
 * Writes a project's checked flag through the repository. It returns the repository task without
 * awaiting it, so exceptions surface when the caller awaits, and the default token means the write
 * cannot be cancelled here.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations
{
    public class UpdateProjectCheckedStatusUseCase : IUpdateProjectCheckedStatusUseCase
    {
        private readonly IProjectRepository _repository;

        public UpdateProjectCheckedStatusUseCase(IProjectRepository repository)
        {
            _repository = repository;
        }

        public Task ExecuteAsync(int projectId, bool isChecked)
        {
            return _repository.UpdateCheckedStatusAsync(projectId, isChecked, default);
        }
    }
}
