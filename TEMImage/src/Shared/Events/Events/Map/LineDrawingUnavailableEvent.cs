namespace TEMImage.Shared.Events.Events.Map;

/// <summary>
/// Published when <see cref="DrawnLineCompletedEvent"/> cannot be completed because
/// no cached raw station stacks exist anywhere in the current GPS view bounds.
/// </summary>
public sealed class LineDrawingUnavailableEvent(int projectUid) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Target project UID.</summary>
    public int ProjectUid { get; } = projectUid;
}
