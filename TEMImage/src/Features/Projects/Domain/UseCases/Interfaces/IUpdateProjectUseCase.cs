/*
 * Applies changes from a Project entity and returns no result.
 */
using TEMImage.Features.Projects.Domain.Entities;

namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IUpdateProjectUseCase
{
    Task ExecuteAsync(Project project);
}
