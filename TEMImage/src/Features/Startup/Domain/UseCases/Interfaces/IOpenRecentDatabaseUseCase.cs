namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for opening a recent workspace from the welcome list.
/// </summary>
public interface IOpenRecentDatabaseUseCase
{
    /// <summary>
    /// Opens the workspace at the given recent path; true when it opened.
    /// </summary>
    Task<bool> ExecuteAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Removes the exact recent entry from history (context menu or startup list).
    /// </summary>
    void RemoveRecent(string path);
}
