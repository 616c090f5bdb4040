namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Geometry information for one model from a 1D model result.
/// Mirrors one row of the <c>model_coordinates</c> payload returned by transform-api.
/// </summary>
/// <param name="ModelId">Model ID.</param>
/// <param name="InversionId">Inversion ID.</param>
/// <param name="UtmX">UTM X coordinate in the database CRS.</param>
/// <param name="UtmY">UTM Y coordinate in the database CRS.</param>
/// <param name="UtmZ">Medium elevation for the model.</param>
/// <param name="LineNumber">Source reduced-data line number.</param>
/// <param name="StationNumber">Source reduced-data station number.</param>
/// <param name="Epsg">EPSG code of <c>UtmX</c> and <c>UtmY</c>.</param>
public sealed record ModelCoordinate(
    long   ModelId,
    long   InversionId,
    double UtmX,
    double UtmY,
    double UtmZ,
    int    LineNumber,
    int    StationNumber,
    int    Epsg);
