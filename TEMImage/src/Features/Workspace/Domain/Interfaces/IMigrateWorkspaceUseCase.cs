namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Migration entry points used when opening workspaces that need in-place or swap migration.
/// </summary>
public interface IMigrateWorkspaceUseCase
{
    /// <summary>
    /// Migrates the active workspace file in place.
    /// </summary>
    public Task MigrateInPlace();

    /// <summary>
    /// Checks if a workspace at the given path requires a breaking change.
    /// </summary>
    public Task<bool> NeedsBreakingChangeAsync(string path);

    /// <summary>
    /// Checks if the given path is a legacy database format.
    /// </summary>
    public Task<bool> IsLegacyFormatAsync(string path);
}
