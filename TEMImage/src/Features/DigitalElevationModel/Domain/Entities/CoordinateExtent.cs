/*
 * Axis-aligned X/Y bounding box with inclusive containment tests and culture-independent text
 * output.
 */
namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

public class CoordinateExtent
{
	public double XMin { get; set; }
	public double XMax { get; set; }
	public double YMin { get; set; }
	public double YMax { get; set; }

	public override string ToString() => ToString("F3");

	public string ToString(string format)
	{
		var culture = System.Globalization.CultureInfo.InvariantCulture;
		// Doubled braces become literal ones, so the default yields {0:F3} placeholders, printing
		// e.g. X: [1.000; 2.000].
		string formatString = $"X: [{{0:{format}}}; {{1:{format}}}], Y: [{{2:{format}}}; {{3:{format}}}]";
		return string.Format(culture, formatString, XMin, XMax, YMin, YMax);
	}

	public bool Contains(double x, double y)
	{
		return x >= XMin && x <= XMax && y >= YMin && y <= YMax;
	}

	/// <summary>
	/// Inclusive comparisons, so equal boxes count as within each other.
	/// </summary>
	public bool IsWithin(CoordinateExtent otherExtent)
	{
		return XMin >= otherExtent.XMin && XMax <= otherExtent.XMax &&
		       YMin >= otherExtent.YMin && YMax <= otherExtent.YMax;
	}
}
