/*
 * Opens a folder given its path; the call is synchronous and returns nothing.
 */
namespace TEMImage.Features.LupusInversion.Infrastructure
{
    public interface IOpenRunFolderUseCase
    {
        void OpenFolder(string folderPath);
    }
}
