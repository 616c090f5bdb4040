using System.Diagnostics;

namespace TEMImage.Features.LupusInversion.Infrastructure;

/// <summary>
/// Shows an inversion run's drop folder in the operating system's file manager. Every platform's
/// shell is handed the bare folder path and the OS decides which file manager opens it.
/// </summary>
public class OpenRunFolderUseCase : IOpenRunFolderUseCase
{
    public void OpenFolder(string folderPath)
    {
        // A missing or blank folder is silently ignored rather than raising an error.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return;
        }

        // With shell execute on, the OS opens a folder path in its default file manager.
        Process.Start(new ProcessStartInfo
        {
            FileName = folderPath,
            UseShellExecute = true,
        });
    }
}
