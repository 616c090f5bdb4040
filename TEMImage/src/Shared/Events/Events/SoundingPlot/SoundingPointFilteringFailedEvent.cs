namespace TEMImage.Shared.Events.Events.SoundingPlot;

/// <summary>
/// Raised when a point-filtering workflow fails before downstream updates can complete.
/// </summary>
public sealed class SoundingPointFilteringFailedEvent : Types.AppEventBase
{
    /// <summary>
    /// Matches the OperationId of the started event for the same workflow.
    /// </summary>
    public Guid OperationId
    {
        get;
    }

    public int ProjectId
    {
        get;
    }

    public SoundingPointFilteringFailedEvent(Guid operationId, int projectId)
    {
        OperationId = operationId;
        ProjectId = projectId;
    }
}
