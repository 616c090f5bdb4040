namespace TEMImage.Shared.Types;

/// <summary>
/// Which data a gate or point belongs to: the raw stacks or the station stacks. The shorter and the
/// *Data names are other spellings of the same two values.
/// </summary>
public enum SourceType
{
    RawStack = 0,
    StationStack = 1,
    Raw = RawStack,
    Station = StationStack,
    StationData = StationStack,
    StationStackData = StationStack,
}
