/*
 * Opens the inversion dialog for the given project id.
 */
namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IOpenInversionDialogUseCase
{
    Task OpenInversionDialogAsync(long projectId);
}
