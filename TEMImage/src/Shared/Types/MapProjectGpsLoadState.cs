namespace TEMImage.Shared.Types;

/// <summary>Loading state of a project's GPS positions on the map.</summary>
public enum MapProjectGpsLoadState
{
    NotLoaded = 0,
    Pending = 1,
    Loaded = 2,
    Failed = 3,
}
