using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database.Migration;

/// <summary>
/// Represents a single migration step that transforms a database from one schema version
/// to the next.
/// </summary>
public interface IMigration
{
    /// <summary>
    /// The version range of the database that this migration applies to
    /// </summary>
    /// <remarks>
    /// This is used to check if the migration is applicable for the current database version
    /// </remarks>
    DatabaseVersionRange FromVersionRange { get; }
    
    /// <summary>
    /// The version that the database will be migrated to after running this migration
    /// </summary>
    DatabaseVersion ToVersion { get; }

    /// <summary>
    /// Whether this migration is a breaking change. Defaults to true.
    /// </summary>
    public bool IsBreakingChange => true;
    
    /// <summary>
    /// Run the migration against the provided database service.
    /// </summary>
    Task MigrateAsync(IDatabaseService conn);
}
