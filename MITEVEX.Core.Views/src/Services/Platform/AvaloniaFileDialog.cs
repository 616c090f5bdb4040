using Avalonia.Controls;
using Avalonia.Platform.Storage;
using MITEVEX.Core.ViewModels.Services.Dialogs;

namespace MITEVEX.Core.Views.Services.Platform;

/// <summary>
/// File pickers of one window. The filter and the default extension are bare extensions such as
/// "keys" or "csv".
/// </summary>
public sealed class AvaloniaFileDialog(TopLevel topLevel) : IFileDialog
{
    public async Task<string?> OpenFilePickerAsync(string? title = null, string? fileTypeFilter = null)
    {
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = FileTypes(fileTypeFilter),
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public async Task<string?> SaveFilePickerAsync(string? title = null, string? suggestedFileName = null, string? defaultExtension = null)
    {
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = defaultExtension,
            FileTypeChoices = FileTypes(defaultExtension),
            ShowOverwritePrompt = true,
        });
        return file?.TryGetLocalPath();
    }

    private static IReadOnlyList<FilePickerFileType>? FileTypes(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        var bare = extension.Trim().TrimStart('*', '.');
        return [new FilePickerFileType(bare.ToUpperInvariant()) { Patterns = [$"*.{bare}"] }, FilePickerFileTypes.All];
    }
}
