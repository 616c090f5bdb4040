namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user wants to manage line-centre configurations for a project.
/// Subscribed by ProjectManagementViewModel to open the management dialog.
/// </summary>
public sealed class ManageLineConfigsRequestedEvent(int projectUid) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Project UID whose line configs to manage.</summary>
    public int ProjectUid { get; } = projectUid;
}
