namespace TEMImage.Shared.Types;

/// <summary>State of an inversion job.</summary>
public enum ProcessState
{
    None = 0,
    Created = 1,
    Queued = 2,
    Running = 3,
    Finished = 4,
    Failed = 5,
    Cancelled = 6,
}
