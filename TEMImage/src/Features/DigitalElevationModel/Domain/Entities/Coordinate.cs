/*
 * Holds a point's X/Y, its source and GPS-fix flag, and an elevation set after creation.
 */
namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

public class Coordinate
{
	public long Id { get; init; }
	public required double X { get; set; }
	public required double Y { get; set; }
	public required CoordinateSource Source { get; init; }
	public bool HasGpsFix { get; init; } = true;
	public double DigitalElevation { get; set; } = 0;
}
