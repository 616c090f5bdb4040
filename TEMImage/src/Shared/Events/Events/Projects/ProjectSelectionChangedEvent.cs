namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published whenever the active project selection changes.
/// An empty list means no projects are selected.
/// ProjectManagement owns the canonical selected project ID set.
/// </summary>
public class ProjectSelectionChangedEvent : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>
    /// Internal, so only code in this assembly can publish a selection; generation defaults to zero
    /// when the caller does not track one.
    /// </summary>
    internal ProjectSelectionChangedEvent(IReadOnlyList<int> projectIds, long generation = 0)
    {
        ProjectIds = projectIds;
        Generation = generation;
    }

    /// <summary>
    /// Empty means no projects are selected; order follows the publisher's list.
    /// </summary>
    public IReadOnlyList<int> ProjectIds { get; }
    /// <summary>
    /// Monotonic generation of the source selection state when this event was published.
    /// Subscribers should ignore older-generation selection events after receiving a newer one.
    /// </summary>
    public long Generation { get; }
}
