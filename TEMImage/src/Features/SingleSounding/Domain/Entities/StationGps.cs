namespace TEMImage.Features.SingleSounding.Domain.Entities;

/// <summary>A station's GPS position.</summary>
/// <param name="Elevation">GPS elevation.</param>
/// <param name="UtmX">GPS easting.</param>
/// <param name="UtmY">GPS northing.</param>
public sealed record StationGps(double Elevation, double UtmX, double UtmY);
