/*
 * A factory returns a transformer for a fixed pair of EPSG codes, and that transformer then
 * converts single x/y points from the first system to the second.
 */
namespace TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

public interface ICoordinateTransformerFactory
{
    ICoordinateTransformer GetCoordinateTransformer(int fromEpsg, int toEpsg);
}

public interface ICoordinateTransformer
{
    (double X, double Y) Transform(double x, double y);
}
