/*
 * Opens native open-file, save-file and folder pickers through Avalonia's storage provider and
 * converts the results into plain paths. Each method first resolves a TopLevel from the supplied
 * owner or the desktop lifetime's windows. A missing owner or provider gives null instead of an
 * exception. A cancelled picker also gives null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Shared.Services.AvaloniaServices;

/// <summary>
/// <see cref="IFilePickerService"/> implementation backed by Avalonia's <see cref="IStorageProvider"/>.
/// Resolves the owner window from the supplied host, falling back to the application's active main window.
/// </summary>
public sealed class AvaloniaFilePickerService : IFilePickerService
{
    private static TopLevel? GetTopLevel(TopLevel? owner)
    {
        if (owner is not null)
            return owner;

        // Without an explicit owner, the active desktop window is preferred and the main window is
        // the fallback. Non-desktop lifetimes give null, so every picker call then returns null.
        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? TopLevel.GetTopLevel(desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow)
            : null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FilePickResult>?> PickFilesAsync(FilePickOptions? options = null, TopLevel? owner = null)
    {
        TopLevel? topLevel = GetTopLevel(owner);
        // The pattern match also binds the provider to storage, which later calls reuse.
        if (topLevel?.StorageProvider is not { } storage)
            return null;

        var pickerOptions = new FilePickerOpenOptions
        {
            Title = options?.Title,
            AllowMultiple = options?.AllowMultiple ?? false,
            FileTypeFilter = BuildFilters(options?.Patterns),
            SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(options?.DefaultDirectory ?? "")
        };

        IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(pickerOptions);
        // An empty selection, as when the user cancels, is reported as null rather than as an
        // empty list.
        if (files is null || files.Count == 0)
            return null;

        // Paths prefer the provider's local path and fall back to the URI's LocalPath.
        // OpenReadAsync captures the storage file, so a stream is only opened when the caller asks
        // for it.
        return files.Select(f => new FilePickResult
        {
            Path = f.TryGetLocalPath() ?? f.Path.LocalPath,
            OpenReadAsync = () => f.OpenReadAsync()
        }).ToArray();
    }

    /// <inheritdoc />
    public async Task<string?> SaveFileAsync(FileSaveOptions? options = null, TopLevel? owner = null)
    {
        TopLevel? topLevel = GetTopLevel(owner);
        if (topLevel?.StorageProvider is not { } storage)
            return null;

        var pickerOptions = new FilePickerSaveOptions
        {
            Title = options?.Title,
            DefaultExtension = options?.DefaultExtension,
            ShowOverwritePrompt = options?.OverwritePrompt,
            SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(options?.DefaultDirectory ?? ""),
            SuggestedFileName = options?.DefaultFileName,
            FileTypeChoices = BuildFilters(options?.Patterns)
        };

        IStorageFile? file = await storage.SaveFilePickerAsync(pickerOptions);
        // Null when the save dialog is cancelled; otherwise the same local-path fallback as for
        // opened files.
        return file?.TryGetLocalPath() ?? file?.Path.LocalPath;
    }

    /// <inheritdoc />
    public async Task<string?> PickFolderAsync(TopLevel? owner = null)
    {
        TopLevel? topLevel = GetTopLevel(owner);
        if (topLevel?.StorageProvider is null)
            return null;

        var pickerOptions = new FolderPickerOpenOptions
        {
            AllowMultiple = false
        };
        IReadOnlyList<IStorageFolder> folders = await topLevel.StorageProvider.OpenFolderPickerAsync(pickerOptions);
        var folder = folders?.FirstOrDefault();
        // With AllowMultiple false, at most the first folder matters; no folder means null.
        return folder is null ? null : folder.TryGetLocalPath() ?? folder.Path.LocalPath;
    }

    private static List<FilePickerFileType>? BuildFilters(IReadOnlyList<string>? patterns)
    {
        // Returning null instead of an empty list leaves the picker without any type filter.
        if (patterns is null || patterns.Count == 0)
            return null;

        // All patterns go into one filter entry labelled "Files". For example, patterns ["*.tif",
        // "*.png"] give a single choice that matches both extensions.
        return
        [
            new FilePickerFileType("Files")
            {
                Patterns = patterns.ToList()
            }
        ];
    }
}
