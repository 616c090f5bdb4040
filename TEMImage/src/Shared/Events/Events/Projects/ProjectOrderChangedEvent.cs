namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user drag-reorders project nodes in the tree so that
/// the background map and IM service stores can sync their MapLayer order
/// to mirror the visual layer order.
/// </summary>
/// <param name="projectIdsTopDown">New top-down display order, first entry drawn highest.</param>
public sealed class ProjectOrderChangedEvent(IReadOnlyList<int> projectIdsTopDown)
    : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>New top-down display order, first entry drawn highest.</summary>
    public IReadOnlyList<int> ProjectIdsTopDown { get; } = projectIdsTopDown;
}
