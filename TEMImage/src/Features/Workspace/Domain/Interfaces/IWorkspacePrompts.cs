namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Dialogs and modal prompts for workspace open and create flows.
/// </summary>
public interface IWorkspacePrompts
{
    /// <summary>
    /// Reports that a workspace file could not be created.
    /// </summary>
    Task ShowCreateWorkspaceFailedAsync(string path, string errorMessage, CancellationToken ct = default);

    /// <summary>
    /// Reports that a workspace file could not be opened.
    /// </summary>
    Task ShowOpenWorkspaceFailedAsync(string path, string errorMessage, CancellationToken ct = default);

    /// <summary>
    /// Asks whether to overwrite an existing file at the chosen save path.
    /// </summary>
    Task<bool> ConfirmOverwriteAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Asks whether to prompt for data import after creating a new workspace.
    /// </summary>
    Task<bool> ShouldImportAfterCreateAsync(CancellationToken ct = default);

    /// <summary>
    /// Asks how to handle a recent workspace path that no longer exists.
    /// </summary>
    Task<MissingWorkspaceAction> ChooseMissingWorkspaceActionAsync(string missingPath, CancellationToken ct = default);

    /// <summary>
    /// Asks how to handle a recent workspace whose database is not open in place.
    /// </summary>
    Task<WorkspaceMigrationAction> ChooseMigrationActionAsync(CancellationToken ct = default);

    /// <summary>
    /// Asks whether a legacy workspace may be migrated in place and replaced with new copies.
    /// </summary>
    Task<bool> ConfirmLegacyMigrationAsync(CancellationToken ct = default);

    /// <summary>
    /// Asks whether a Pause/Resume pipeline switch may discard an in-flight inversion
    /// that is approaching its 25% no-discard threshold.
    /// </summary>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task<bool> ConfirmDiscardRunningInversionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Awaits cooperative termination and schema-mutation release of every tracked
    /// inversion subprocess when its workspace is switched away. A no-op when none are tracked.
    /// </summary>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task CancelRunningInversionsAsync(CancellationToken ct = default);
}
