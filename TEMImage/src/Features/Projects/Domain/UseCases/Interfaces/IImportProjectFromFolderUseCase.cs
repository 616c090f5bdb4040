/*
 * Imports a folder into a project by uid and returns a Guid.
 */
namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IImportProjectFromFolderUseCase
{
    Task<Guid> ExecuteAsync(Guid projectUid, string folderName);
}
