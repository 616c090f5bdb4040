namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// User action when a recent workspace file is missing.
/// </summary>
public enum MissingWorkspaceAction
{
    /// <summary>
    /// Leaves the missing path untouched.
    /// </summary>
    Cancel,
    /// <summary>
    /// Lets the user pick a replacement file.
    /// </summary>
    BrowseForFile,
    /// <summary>
    /// Creates a new workspace at the missing path.
    /// </summary>
    CreateHere,
    /// <summary>
    /// Creates a workspace at a newly chosen location.
    /// </summary>
    CreateNewWorkspace,
    /// <summary>
    /// Removes the missing path from recent history.
    /// </summary>
    RemoveFromList
}

/// <summary>
/// User action when a recent workspace database is not open in place.
/// </summary>
public enum WorkspaceMigrationAction
{
    /// <summary>
    /// Opens the existing file as it is.
    /// </summary>
    ContinueInPlace,
    /// <summary>
    /// Works on a new copy instead of the original file.
    /// </summary>
    CreateNewCopy
}
