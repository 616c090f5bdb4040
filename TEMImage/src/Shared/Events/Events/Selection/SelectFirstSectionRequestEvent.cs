namespace TEMImage.Shared.Events.Events.Selection;

/// <summary>
/// Requests the page controller to retarget itself to the workspace's first advertised section.
/// </summary>
public sealed class SelectFirstSectionRequestEvent(int projectUid, string? workspaceScope, bool dataExtentChanged = false) : Types.AppEventBase
{
    /// <summary>
    /// The project and scope tell the page controller which workspace's first section to pick.
    /// </summary>
    public int ProjectUid => projectUid;

    public string? WorkspaceScope => workspaceScope;

    /// <summary>
    /// True when the retarget is the result of data-set mutations — the page controller must
    /// force a manager relink even if the requested section equals the current target.
    /// </summary>
    public bool DataExtentChanged => dataExtentChanged;
}
