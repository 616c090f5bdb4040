using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Imports a legacy project into a new target database.
/// </summary>
public interface IImportLegacyDatabaseUseCase
{
    /// <summary>
    /// Imports a legacy database into a new target database.
    /// </summary>
    /// <param name="legacyPath">Legacy SQL Server backup path.</param>
    /// <param name="targetPath">Target SQLite path.</param>
    /// <param name="progress">Optional progress callback.</param>
    /// <param name="onPointOfNoReturn">Optional callback invoked after data write and before final cleanup.</param>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    /// <returns>Error when migration fails.</returns>
    Task<Error> ImportAsync(
        string legacyPath,
        string targetPath,
        IProgress<(double progress, string message)>? progress = null,
        Func<CancellationToken, Task>? onPointOfNoReturn = null,
        CancellationToken ct = default);
}
