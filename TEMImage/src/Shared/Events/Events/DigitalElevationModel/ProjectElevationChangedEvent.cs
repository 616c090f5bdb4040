using TEMImage.Shared.Events.Types;

namespace TEMImage.Shared.Events.Events.DigitalElevationModel;

/// <summary>
/// Signals that elevation data changed for the project with the given id.
/// </summary>
public sealed class ProjectElevationChangedEvent : AppEventBase
{
    public ProjectElevationChangedEvent(long projectId)
    {
        ProjectId = projectId;
    }

    public long ProjectId { get; }
}
