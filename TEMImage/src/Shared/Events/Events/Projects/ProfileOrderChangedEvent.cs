namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user drag-reorders profile nodes so that the map can
/// re-render profile polylines in the visual top-down drawing order.
/// </summary>
/// <param name="profileIdsTopDown">New top-down display order, first entry drawn highest.</param>
public sealed class ProfileOrderChangedEvent(IReadOnlyList<long> profileIdsTopDown)
    : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>New top-down display order, first entry drawn highest.</summary>
    public IReadOnlyList<long> ProfileIdsTopDown { get; } = profileIdsTopDown;
}
