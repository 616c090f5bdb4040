namespace TEMImage.Shared.Database.Detection;

/// <summary>
/// Detects whether a workspace file is in the legacy (pre-FK-refactor) format.
/// Legacy workspaces embed the dataset inline, storing plot arrays as BLOBs in
/// tables like Project, Stations, and ModelPlot. Current workspaces are
/// WorkspaceDB-only; datasets live in separate .sqlite files referenced by a
/// Dataset row.
/// </summary>
public interface ILegacyWorkspaceDetector
{
    /// <summary>
    /// Full classification of a workspace file's format. Callers should prefer
    /// this over <see cref="IsLegacyFormatAsync"/> because it distinguishes a
    /// genuine current / legacy / unknown workspace from a brand-new empty
    /// (zero-byte) file — the latter is treated as "create fresh and migrate",
    /// not as "current" (which would send it down the migration-failure
    /// cancel path).
    /// </summary>
    Task<LegacyWorkspaceDetection> DetectAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Returns true when the workspace has the legacy BLOB-storage signature.
    /// Returns false for current-format workspaces AND for missing or unreadable
    /// files — the caller's other paths already handle those via OpenAsync.
    /// Equivalent to <c>(await DetectAsync(path, ct)).IsLegacy</c>.
    /// </summary>
    Task<bool> IsLegacyFormatAsync(string path, CancellationToken ct = default);
}

/// <summary>
/// Result of inspecting a workspace file's format. Produced by
/// <see cref="ILegacyWorkspaceDetector.DetectAsync"/>.
/// </summary>
public enum WorkspaceFormat
{
    /// <summary>
    /// A brand-new, completely empty (zero-byte) file: no <c>sqlite_master</c>
    /// header at all. This is NOT a current workspace — it is the first-run
    /// path (the db is created fresh and migrated). Callers must branch on
    /// this rather than treating it as <see cref="Current"/>, which would
    /// cancel the first migration.
    /// </summary>
    Empty,

    /// <summary>
    /// Current format: WorkspaceDB-only; datasets live in separate .sqlite
    /// files referenced by a Dataset row.
    /// </summary>
    Current,

    /// <summary>
    /// Legacy format: pre-FK-refactor workspace with inline dataset BLOBs in
    /// tables like Project, Stations, ModelPlot.
    /// </summary>
    Legacy,

    /// <summary>
    /// The file is a database but its format cannot be determined (missing or
    /// unreadable columns the legacy signature sniff depends on). Callers must
    /// fail LOUDLY on this (surface an error, abort) rather than guessing —
    /// treating it as <see cref="Current"/> can skip a needed migration, and
    /// treating it as successfully migrated would falsely mark it done.
    /// </summary>
    Unknown,
}
