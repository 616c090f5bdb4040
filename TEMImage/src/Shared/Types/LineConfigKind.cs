namespace TEMImage.Shared.Types;

/// <summary>How the lines of a line configuration were made.</summary>
public enum LineConfigKind
{
    ImportedPartition = 0,
    AutoDividedPartition = 1,
    TimelinePartition = 2,
    DrawnOverlapping = 3,
    LineBased = 4,
    StationStack = 5,
    Key3 = 6,
}
