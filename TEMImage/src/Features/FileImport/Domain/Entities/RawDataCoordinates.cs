namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// Value object containing coordinate and projection-indexing data for a single
/// observed sample.
/// </summary>
public class RawDataCoordinates
{
    public long DataId { get; init; }
    public long FileId { get; init; }
    public long? LineId { get; init; }
    /// <summary>
    /// Integer EPSG code naming the projection of UtmX and UtmY.
    /// </summary>
    public int EPSG { get; init; }

    /// <summary>
    /// Null when the sample has no line, while the global coordinate is always set.
    /// </summary>
    public double? LineProfileCoordinate { get; set; }
    public double GlobalProfileCoordinate { get; set; }

    public DateTime Time { get; set; }
    public double UtmX { get; set; }
    public double UtmY { get; set; }

    public double Speed { get; init; }
}
