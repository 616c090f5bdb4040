/*
 * Holds a required, init-only list of latitude/longitude points, the set of locations one request
 * covers.
 */
namespace TEMImage.Features.DigitalElevationModel.Domain.Entities.OpenElevation;

public class OpenElevationRequest
{
    public required List<Point> locations { get; init; }

    public record Point
    {
        public double latitude { get; init; }
        public double longitude { get; init; }
    }
}
