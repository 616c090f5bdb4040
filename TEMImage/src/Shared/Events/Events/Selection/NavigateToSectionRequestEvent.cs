using TEMImage.Shared.Types;

namespace TEMImage.Shared.Events.Events.Selection;

/// <summary>
/// User requested to navigate to a specific section.
/// </summary>
public sealed class NavigateToSectionRequestEvent(
    PlotSection section,
    int? projectUid = null,
    string? workspaceScope = null) : Types.AppEventBase
{
    /// <summary>
    /// Gets the section to navigate to.
    /// </summary>
    public PlotSection Section => section;

    /// <summary>
    /// Null project and scope leave the target to the receiver.
    /// </summary>
    public int? ProjectUid => projectUid;

    public string? WorkspaceScope => workspaceScope;
}
