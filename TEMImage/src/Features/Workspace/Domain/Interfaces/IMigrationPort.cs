namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Runs pending workspace migrations against the active database.
/// </summary>
public interface IMigrationPort
{
    /// <summary>
    /// Executes all pending migrations on the current active workspace.
    /// </summary>
    Task MigrateAsync();

    /// <summary>
    /// Gets the full path to the currently active database file.
    /// </summary>
    string DatabasePath { get; }

    /// <summary>
    /// Returns true if the database at the given path cannot be migrated safely,
    /// meaning it must be swapped in rather than migrated in-place.
    /// </summary>
    Task<bool> NeedsBreakingChangeAsync(string path);

    /// <summary>
    /// Returns true if the database at the given path is a legacy .bak SQL Server database.
    /// </summary>
    Task<bool> IsLegacyFormatAsync(string path);
}
