/*
 * Opens an existing database: the user picks a file, optionally starting in a given directory, and
 * the workspace opens it; a blank or cancelled pick returns false without touching the workspace.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class OpenDatabaseUseCase : IOpenDatabaseUseCase
{
    private readonly IStartupFileSelection _fileSelection;
    private readonly IStartupWorkspace _workspace;

    public OpenDatabaseUseCase(IStartupFileSelection fileSelection, IStartupWorkspace workspace)
    {
        _fileSelection = fileSelection;
        _workspace = workspace;
    }

    /// <summary>
    /// The parameterless overload passes a null directory, which leaves the picker's starting
    /// folder up to the file selection service.
    /// </summary>
    public Task<bool> ExecuteAsync(CancellationToken ct = default)
    {
        return ExecuteAsync(null, ct);
    }

    public async Task<bool> ExecuteAsync(string? defaultDirectory, CancellationToken ct = default)
    {
        var databasePath = await _fileSelection.PickDatabaseFileAsync(defaultDirectory, ct);
        if (string.IsNullOrWhiteSpace(databasePath))
            return false;

        return await _workspace.OpenWorkspaceAsync(databasePath, ct);
    }
}
