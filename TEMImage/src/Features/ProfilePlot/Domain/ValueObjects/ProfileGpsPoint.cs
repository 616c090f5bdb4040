namespace TEMImage.Features.ProfilePlot.Domain.ValueObjects;

/// <summary>One sampled GPS point along a profile.</summary>
public sealed record ProfileGpsPoint(
	double Distance,
	double Latitude,
	double Longitude,
	double UtmX,
	double UtmY,
	double Elevation);
