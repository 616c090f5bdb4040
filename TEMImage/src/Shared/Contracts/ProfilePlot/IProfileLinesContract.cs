namespace TEMImage.Shared.Contracts.ProfilePlot;

/// <summary>
/// Loads the XY point geometry of every saved profile line, for drawing onto the
/// map and 3D model tabs. A single all-profiles load keeps startup to one query
/// regardless of how many database tabs exist; profiles are database-scoped, so
/// the caller matches the database's projects against them.
/// </summary>
public interface IProfileLinesContract
{
    /// <summary>
    /// Completion runs where this is awaited, so a caller must feed the result
    /// back to UI thread-bound state itself (Post): SQLite's async completions
    /// can resume off the UI thread, and a direct write there crashed the app.
    /// </summary>
    Task<IReadOnlyList<ProfileLineDto>> GetAllAsync(CancellationToken ct = default);
}
