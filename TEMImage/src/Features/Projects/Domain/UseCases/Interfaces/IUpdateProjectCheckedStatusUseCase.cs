/*
 * Sets a project's checked flag by id and returns no result.
 */
namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IUpdateProjectCheckedStatusUseCase
{
    Task ExecuteAsync(int projectId, bool isChecked);
}
