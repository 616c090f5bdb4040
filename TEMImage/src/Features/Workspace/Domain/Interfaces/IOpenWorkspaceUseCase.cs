using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Opens a workspace file, optionally migrating it in-place if its schema is outdated.
/// </summary>
public interface IOpenWorkspaceUseCase
{
    /// <summary>
    /// Opens the workspace at the given path and sets it as the active workspace.
    /// </summary>
    /// <param name="path">Full path to the workspace file.</param>
    /// <param name="migrate">
    /// When true, runs the migration pipeline on the database before connecting,
    /// ensuring the schema is up to date.
    /// </param>
    public Task<Error> OpenWorkspace(string path, bool migrate);
}
