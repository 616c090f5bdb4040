namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
/// How a DEM file was usable for a set of projected positions: what it supplied, and whether
/// or why it could not supply anything at all.
/// </summary>
/// <remarks>
/// <see cref="Issue"/> is <see cref="DemCoverageIssue.None"/> for a usable file even when
/// <see cref="Sampled"/> is 0: a file wholly outside the project's area is not an error, it is
/// just outside the area this tool maps.
/// </remarks>
public sealed class DemCoverage
{
	/// <summary>Positions whose elevation this file supplied (they take precedence over later files).</summary>
	public int Sampled { get; set; }

	/// <summary>Positions this file asked about and found nothing: its hole, cell NODATA or void fill.</summary>
	public int NoData { get; set; }

	/// <summary>Positions that could not be transformed into this file's coordinate system and were left unasked.</summary>
	public int TransformFailed { get; set; }

	/// <summary>Blocks that failed to read; 0 for formats read whole.</summary>
	public int ReadFailures { get; set; }

	/// <summary>Why the whole file was not used; <see cref="DemCoverageIssue.None"/> when it was.</summary>
	public DemCoverageIssue Issue { get; set; }

	/// <summary>
	/// The extent of the positions this file was actually asked about, in its own coordinate
	/// system; null when it was asked about none at all. <see cref="Sampled"/> and
	/// <see cref="NoData"/> count the positions that were <e>answered</e>, and the file may be
	/// asked with some selection of the rest.
	/// </summary>
	public CoordinateExtent? PositionBounds { get; set; }
}
