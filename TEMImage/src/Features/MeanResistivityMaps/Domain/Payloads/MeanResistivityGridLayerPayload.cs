namespace TEMImage.Features.MeanResistivityMaps.Domain.Payloads;

/// <summary>
/// Cache payload representing one interpolated depth layer used by the Mean Resistivity Maps screen.
/// </summary>
/// <param name="LayerIndex">Layer index of the depth slice.</param>
/// <param name="CenterDepthMeters">Representative depth of the layer in meters.</param>
/// <param name="Grid">Interpolated grid with dimensions [nx, ny].</param>
/// <param name="MinX">Westernmost grid coordinate (UTM easting).</param>
/// <param name="MinY">Southernmost grid coordinate (UTM northing).</param>
/// <param name="MaxX">Easternmost grid coordinate (UTM easting).</param>
/// <param name="MaxY">Northernmost grid coordinate (UTM northing).</param>
/// <param name="Epsg">EPSG code of the grid spatial reference (for example 26915 for UTM 15N).</param>
/// <param name="ResolutionMeters">Grid cell resolution in meters.</param>
/// <param name="LogMin">Minimum log10(resistivity) of the grid.</param>
/// <param name="LogMax">Maximum log10(resistivity) of the grid.</param>
public sealed record MeanResistivityGridLayerPayload(
    int LayerIndex,
    double CenterDepthMeters,
    double[,] Grid,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    int Epsg,
    double ResolutionMeters,
    double LogMin,
    double LogMax);
