/*
 * Holds a required, init-only list of result points, each carrying latitude, longitude and an
 * elevation value.
 */
namespace TEMImage.Features.DigitalElevationModel.Domain.Entities.OpenElevation;

public record OpenElevationResponse
{
    public required List<Point> results { get; init; }

    public record Point
    {
        public double latitude { get; init; }
        public double longitude { get; init; }
        public double elevation { get; init; }
    }
}
