namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user drag-reorders sibling model-version nodes.
/// </summary>
/// <param name="inversionRunIdsTopDown">New top-down display order of affected model-version nodes (first entry drawn highest).</param>
public sealed class ModelNodeOrderChangedEvent(IReadOnlyList<long> inversionRunIdsTopDown)
    : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>New top-down display order of affected model-version nodes (first entry drawn highest).</summary>
    public IReadOnlyList<long> InversionRunIdsTopDown { get; } = inversionRunIdsTopDown;
}
