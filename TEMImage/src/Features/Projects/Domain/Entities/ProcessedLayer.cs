/*
 * Immutable depth and resistivity value for one layer, linked to a station by StationUid; all
 * values are fixed at construction.
 */
namespace TEMImage.Features.Projects.Domain.Entities;

public class ProcessedLayer
{
    public Guid Uid { get; }
    public Guid StationUid { get; }
    public double Depth { get; }
    public double Resistivity { get; }
    
    public ProcessedLayer(Guid uid, Guid stationUid, double depth, double resistivity)
    {
        Uid = uid;
        StationUid = stationUid;
        Depth = depth;
        Resistivity = resistivity;
    }
}
