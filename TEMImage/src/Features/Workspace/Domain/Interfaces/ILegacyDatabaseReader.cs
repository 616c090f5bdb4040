using TEMImage.Features.Workspace.Domain.Entities.Legacy;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Reads workspace data from a legacy SQL Server backup.
/// </summary>
public interface ILegacyDatabaseReader
{
    /// <summary>
    /// Reads a legacy SQL Server project database backup.
    /// </summary>
    /// <param name="legacyPath">Path to the legacy .bak file.</param>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    /// <returns>Legacy workspace data.</returns>
    Task<LegacyWorkspaceData> ReadAsync(string legacyPath, CancellationToken ct = default);
}
