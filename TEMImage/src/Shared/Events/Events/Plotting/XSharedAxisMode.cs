namespace TEMImage.Shared.Events.Events.Plotting;

/// <summary>What the shared X axis of the plots shows.</summary>
public enum XSharedAxisMode
{
    GpsTimeStamp = 0,
    Profile = 1,
    ProfileCoordinate = 2,
}
