/*
 * Lists the three choices for the data plot's x axis.
 */
namespace TEMImage.Features.DataPlot.Domain.Entities;

public enum XAxisMode
{
    StationIndex,
    GpsTimestamp,
    ProfileCoordinate
}
