namespace TEMImage.Shared.Types;

/// <summary>
/// Model-space coordinate of one station, keyed by its one-based position in its
/// parent line (the value stored as <c>StationRawData.StationUid</c>).
/// </summary>
/// <param name="StationUid">One-based station position in the parent line.</param>
/// <param name="LineUid">Line number of the parent line.</param>
/// <param name="X">Model-space X coordinate.</param>
/// <param name="Y">Model-space Y coordinate.</param>
/// <param name="Z">Model-space Z coordinate.</param>
public sealed record StationCoordinate(int StationUid, int LineUid, double X, double Y, double Z);
