/*
 * Selects the axis a plot cursor follows; three later members are aliases equal to earlier values.
 */
namespace TEMImage.Shared.Contracts.Plotting;

public enum CursorAxisMode
{
    ProfileCoordinate = 0,
    StationIndex = 1,
    GpsTimestamp = 2,
    GpsTimeStamp = GpsTimestamp,
    Time = GpsTimestamp,
    Distance = ProfileCoordinate,
}
