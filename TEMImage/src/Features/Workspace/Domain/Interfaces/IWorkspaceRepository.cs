using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Opens a workspace file by path without any dialogs or persistence side effects.
/// </summary>
public interface IWorkspaceRepository
{
    /// <summary>
    /// Migrates the workspace in place when required, then connects and runs pending migrations.
    /// </summary>
    /// <param name="path">Full path to the workspace file.</param>
    /// <param name="migrate">When true, runs in-place legacy/break migration detection before connecting.</param>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task<Error> OpenWorkspace(string path, bool migrate, CancellationToken ct = default);
}
