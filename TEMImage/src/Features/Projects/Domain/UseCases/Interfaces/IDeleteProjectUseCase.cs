/*
 * Deletes one project by projectUid, an int, reporting a bool outcome.
 */
namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IDeleteProjectUseCase
{
    Task<bool> ExecuteAsync(int projectUid);
}
