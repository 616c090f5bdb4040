namespace TEMImage.Shared.Database.Types;

/// <summary>
/// Represents one GPS point associated with a profile line.
/// </summary>
public sealed record ProfileGpsPointData( double Distance, double Latitude, double Longitude, double UtmX, double UtmY, double Elevation );
