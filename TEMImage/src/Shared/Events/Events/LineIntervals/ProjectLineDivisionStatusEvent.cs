/*
 * Reports whether line division is running for a project, with a status message.
 */
using TEMImage.Shared.Events.Types;
namespace TEMImage.Shared.Events.Events.LineIntervals;

public sealed class ProjectLineDivisionStatusEvent : AppEventBase
{
    public int ProjectUid { get; }
    public bool IsRunning { get; }
    public string Message { get; }

    public ProjectLineDivisionStatusEvent(int projectUid, bool isRunning, string message)
    {
        ProjectUid = projectUid;
        IsRunning = isRunning;
        Message = message;
    }
}
