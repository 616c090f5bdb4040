/*
 * Platform file pickers for opening and saving; each returns a path string or null, with optional
 * title, filter, name and extension.
 */
using System.Threading.Tasks;

namespace MITEVEX.Core.ViewModels.Services.Dialogs;

public interface IFileDialog
{
    Task<string?> OpenFilePickerAsync(string? title = null, string? fileTypeFilter = null);

    Task<string?> SaveFilePickerAsync(string? title = null, string? suggestedFileName = null, string? defaultExtension = null);
}
