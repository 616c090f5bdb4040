namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
/// A point whose elevation a DEM is asked about: a position in its own coordinate system, or
/// one that has no usable position at all (<see cref="HasPosition"/> is false).
/// </summary>
public readonly record struct DemPosition(double X, double Y, int Epsg)
{
	/// <summary>The <see cref="Epsg"/> of a position that could not be given one; <see cref="HasPosition"/> is false then.</summary>
	public const int UnknownEpsg = 0;

	/// <summary>A position that has no usable place; a DEM returns no data for it.</summary>
	public static DemPosition None { get; } = new(double.NaN, double.NaN, UnknownEpsg);

	/// <summary>Whether this position has a usable place to ask about.</summary>
	public bool HasPosition => double.IsFinite(X) && double.IsFinite(Y);
}
