using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace TEMImage.Shared.Services.Interfaces;

/// <summary>Open-file, save-file and folder pickers; null when the user cancels.</summary>
public interface IFilePickerService
{
    Task<IReadOnlyList<FilePickResult>?> PickFilesAsync(FilePickOptions? options = null, TopLevel? owner = null);
    Task<string?> SaveFileAsync(FileSaveOptions? options = null, TopLevel? owner = null);
    Task<string?> PickFolderAsync(TopLevel? owner = null);
}
