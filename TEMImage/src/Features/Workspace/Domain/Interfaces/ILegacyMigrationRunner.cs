using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Coordinates legacy SQL Server reading and migration into a target workspace.
/// </summary>
public interface ILegacyMigrationRunner
{
    /// <summary>
    /// Reads and migrates a legacy SQL Server backup into a target workspace.
    /// </summary>
    /// <param name="legacyPath">Path to the legacy .bak file.</param>
    /// <param name="targetPath">Target SQLite path.</param>
    /// <param name="onPointOfNoReturn">Optional callback invoked after data write and before final cleanup.</param>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task<Error> RunAsync(string legacyPath, string targetPath,
        Func<CancellationToken, Task>? onPointOfNoReturn = null,
        CancellationToken ct = default);
}
