namespace TEMImage.Shared.Contracts.DataImport;

/// <summary>
/// Cross-feature interface that allows the main window to open
/// the import data dialog without a direct dependency on DataImport.
/// </summary>
public interface IImportDialogContract
{
    /// <summary>
    /// Opens the import data dialog. Returns when the user closes the dialog.
    /// </summary>
    /// <param name="initialFolder">Optional folder to prefill as the source folder path.</param>
    /// <param name="autoPickFolder">True to immediately open the folder picker after dialog is shown.</param>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task ShowAsync(string? initialFolder = null, bool autoPickFolder = false, CancellationToken ct = default);

    /// <summary>
    /// Opens the import data dialog scoped to a specific project/instrument context.
    /// </summary>
    Task ShowAsync(long projectId, string? initialFolder = null, CancellationToken ct = default);

    /// <summary>
    /// Opens the import dialog scoped to the current active project when available.
    /// Returns false when no project is selected.
    /// </summary>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task<bool> TryShowActiveAsync(CancellationToken ct = default);
}
