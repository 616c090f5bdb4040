namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Carrier that decouples the workspace app shell from the project feature.
/// </summary>
public interface IActiveProjectGateway
{
    /// <summary>
    /// Sets the given project as the active project.
    /// </summary>
    void Select(int projectId);

    /// <summary>
    /// Clears the active project (no workspace open). Fires when the current database changes to none.
    /// </summary>
    void Clear();
}
