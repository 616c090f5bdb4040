namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     Which kind of coordinate an elevation should be applied to: an acquisition station
///     or a resistivity model node. The two live in separate tables but share
///     <see cref="Coordinate" />.
/// </summary>
public enum CoordinateSource
{
    /// <summary>
    /// Picks the station table as the write target.
    /// </summary>
    Station,
    /// <summary>
    /// Picks the model-node table of an inversion run as the write target.
    /// </summary>
    Model
}
