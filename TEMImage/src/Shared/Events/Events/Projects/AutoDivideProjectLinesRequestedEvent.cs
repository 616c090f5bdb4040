using TEMImage.Shared.Events.Types;

namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Generic auto-divide request event for a given project.
/// Other UI/ViewModels can subscribe instead of exposing commands.
/// </summary>
public sealed class AutoDivideProjectLinesRequestedEvent : AppEventBase
{
    public int ProjectUid { get; }

    public AutoDivideProjectLinesRequestedEvent(int projectUid)
    {
        ProjectUid = projectUid;
    }
}
