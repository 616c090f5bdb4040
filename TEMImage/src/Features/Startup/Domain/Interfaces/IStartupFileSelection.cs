namespace TEMImage.Features.Startup.Domain.Interfaces;

/// <summary>
/// Provides workspace (.temdb) file selection for startup flows.
/// </summary>
public interface IStartupFileSelection
{
    /// <summary>
    /// Lets the user pick an existing workspace database file.
    /// </summary>
    Task<string?> PickDatabaseFileAsync(string? defaultDirectory = null, CancellationToken ct = default);

    /// <summary>
    /// Lets the user pick a folder to import data from.
    /// </summary>
    Task<string?> PickImportFolderAsync(CancellationToken ct = default);

    /// <summary>
    /// Lets the user pick a workspace database file for saving a new database.
    /// </summary>
    Task<string?> SaveDatabaseFileAsync(
        string suggestedName,
        string? suggestedDirectory,
        CancellationToken ct = default);
}
