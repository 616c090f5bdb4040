namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Provides projects that had work lost in a previous session but can be recovered from save history rows.
/// </summary>
public interface IRestorableProjects
{
    /// <summary>
    /// Returns all projects that lost work in a previous session and are eligible for restore.
    /// </summary>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    public Task<IReadOnlyList<RestorableProject>> GetAllAsync(CancellationToken ct = default);
}
