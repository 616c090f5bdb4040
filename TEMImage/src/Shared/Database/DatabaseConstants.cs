namespace TEMImage.Shared.Database;

/// <summary>
/// Table names used in SQL text; renaming one must match the schema.
/// </summary>
internal static class DatabaseConstants
{
    public const string ProjectTable = "Project";
    public const string StbFileTable = "StbFile";
    // Saved profile-selector lines (the profile's header row, analogous to
    // Project). A saved profile's ORDERED polyline lives in ProfileData.
    public const string ProfileListTable = "ProfileList";
    // Mean-resistivity coverage-grid sets (the set's header row, analogous to
    // Project).
    public const string ResistivityGridSetTable = "ResistivityGridSet";
}
