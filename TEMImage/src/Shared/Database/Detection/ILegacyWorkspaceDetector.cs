namespace TEMImage.Shared.Database.Detection;

/// <summary>
/// Which on-disk workspace state a SQLite file is in, so the migration
/// pipeline can tell them apart without catching connect-time failures.
/// </summary>
public enum WorkspaceFormat
{
    /// <summary>
    /// No readable schema metadata at all — the file is missing, locked, corrupt, or not SQLite.
    /// </summary>
    Unknown,

    /// <summary>
    /// Opens cleanly but has no tables — a freshly created file the caller should initialize.
    /// </summary>
    Empty,

    /// <summary>
    /// Pre-curated-schema workspace: tables exist but <c>PRAGMA user_version</c> is 0 and
    /// the schema matches the legacy signature.
    /// </summary>
    Legacy,

    /// <summary>
    /// Current-schema workspace: either <c>PRAGMA user_version</c> is set, or tables exist
    /// with <c>PRAGMA user_version</c> 0 but the schema does <em>not</em> match the legacy signature.
    /// </summary>
    Current
}

/// <summary>
/// Determines which <see cref="WorkspaceFormat"/> a SQLite file is in — it inspects schema
/// metadata only, so it is safe to call on arbitrary files.
/// </summary>
public interface ILegacyWorkspaceDetector
{
    /// <summary>
    /// Shortcut for DetectAsync(...).IsLegacy; Unknown, Empty and Current all give false.
    /// </summary>
    Task<bool> IsLegacyFormatAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Full detection result: the <see cref="WorkspaceFormat"/> plus the actual
    /// <c>PRAGMA user_version</c> and which legacy signature tables were found (for logging).
    /// </summary>
    Task<LegacyWorkspaceDetection> DetectAsync(string path, CancellationToken ct = default);
}
