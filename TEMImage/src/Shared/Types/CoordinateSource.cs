namespace TEMImage.Shared.Types;

/// <summary>Which positions a coordinate belongs to: the raw stacks' or the station stacks'.</summary>
public enum CoordinateSource
{
    RawStackCoordinates = 0,
    StationStackCoordinates = 1,
}
