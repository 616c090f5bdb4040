/*
 * Opens the inversion dialog for a given project id.
 */
namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IInversionService
{
    Task ShowInversionDialogAsync(long projectId);
}
