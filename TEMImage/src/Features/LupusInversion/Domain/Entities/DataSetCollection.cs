/*
 * Groups the datasets measured at one position and time with an optional EPSG code and its global
 * and optional line profile coordinates.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities;

public class DatasetCollection
{
    public required ICollection<DataSet> Datasets;
    public required double[] Position;
    public required DateTime Time;
    public int? EPSG;
    public required double GlobalProfileCoordinate;
    public double? LineProfileCoordinate;
}
