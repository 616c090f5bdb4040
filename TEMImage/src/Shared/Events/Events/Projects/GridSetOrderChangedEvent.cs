namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user drag-reorders grid-set resistivity-map nodes under their parent model.
/// </summary>
/// <param name="inversionRunId">The parent inversion whose grid sets were reordered.</param>
/// <param name="gridSetIdsTopDown">New top-down display order, first entry drawn highest.</param>
public sealed class GridSetOrderChangedEvent(
    long                    inversionRunId,
    IReadOnlyList<long> gridSetIdsTopDown)
    : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>The parent inversion whose grid sets were reordered.</summary>
    public long InversionRunId { get; } = inversionRunId;

    /// <summary>New top-down display order, first entry drawn highest.</summary>
    public IReadOnlyList<long> GridSetIdsTopDown { get; } = gridSetIdsTopDown;
}
