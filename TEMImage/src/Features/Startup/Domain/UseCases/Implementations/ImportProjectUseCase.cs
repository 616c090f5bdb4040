/*
 * Imports a project folder into a new database. The user picks a folder, then a database file
 * suggested next to it and named after it. The workspace is created at that path, and the import
 * dialog then runs on the chosen folder. Each step that is cancelled or fails returns false before
 * the next step starts.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class ImportProjectUseCase : IImportProjectUseCase
{
    private readonly IStartupFileSelection _fileSelection;
    private readonly IStartupWorkspace _workspace;
    private readonly IStartupImportDialog _fileImportDialog;

    public ImportProjectUseCase(
        IStartupFileSelection fileSelection,
        IStartupWorkspace workspace,
        IStartupImportDialog fileImportDialog)
    {
        _fileSelection = fileSelection;
        _workspace = workspace;
        _fileImportDialog = fileImportDialog;
    }

    public async Task<bool> ExecuteAsync(CancellationToken ct = default)
    {
        var projectFolder = await _fileSelection.PickImportFolderAsync(ct);
        if (string.IsNullOrWhiteSpace(projectFolder))
            return false;

        // Trailing separators are trimmed so that GetFileName sees the last folder; for example
        // "C:\Data\Survey1\" becomes "C:\Data\Survey1", which suggests "Survey1.tiw" in "C:\Data".
        var normalizedFolder = projectFolder.TrimEnd(
            System.IO.Path.DirectorySeparatorChar,
            System.IO.Path.AltDirectorySeparatorChar);
        var folderName = System.IO.Path.GetFileName(normalizedFolder);
        // A bare root such as "/" trims to an empty string, so the suggested file falls back to
        // "database.tiw".
        if (string.IsNullOrWhiteSpace(folderName))
            folderName = "database";

        var databasePath = await _fileSelection.SaveDatabaseFileAsync(
            $"{folderName}.tiw",
            System.IO.Path.GetDirectoryName(normalizedFolder),
            ct);
        if (string.IsNullOrWhiteSpace(databasePath))
            return false;

        var createdWorkspace = await _workspace.CreateWorkspaceAtPathAsync(databasePath, ct);
        if (!createdWorkspace)
            return false;

        await _fileImportDialog.ShowAsync(projectFolder, false, ct);
        return true;
    }
}
