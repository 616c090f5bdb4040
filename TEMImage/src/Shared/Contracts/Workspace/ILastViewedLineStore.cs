namespace TEMImage.Shared.Contracts.Workspace;

/// <summary>
/// The last line number a project showed, keyed by the canonical database key
/// (TabIdentity.Database). Consumed by <see cref="LineSelectionResolver"/>'s
/// precedence chain, after the owning tab's own ephemeral memory and before
/// the database-level DefaultLine setting. Singleton, preferences-backed.
/// </summary>
public interface ILastViewedLineStore
{
    /// <summary>
    /// Stored per database key and project id pair.
    /// </summary>
    void SetLastLine(string databaseKey, int projectId, int lineNumber);

    /// <summary>
    /// Null when no line has been recorded for that pair.
    /// </summary>
    int? GetLastLine(string databaseKey, int projectId);
}
