namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Minimal data-import contract used after legacy import writes end up in imported_files.
/// </summary>
public interface ILegacyImportProcessor
{
    /// <summary>
    /// Processes imported raw rows for one legacy file.
    /// </summary>
    /// <param name="projectId">Target project id.</param>
    /// <param name="fileId">Legacy project_id from imported_files.file_id.</param>
    /// <param name="source">Thread-safe caller identity for audit/filter ownership.</param>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task ProcessImportedDataAsync(long projectId, long fileId, string source,
        IProgress<(double progress, string message)>? progress = null,
        CancellationToken ct = default);
}
