namespace TEMImage.Shared.Contracts.LupusInversion;

/// <summary>The position of one inverted model in its project's UTM system (EPSG code).</summary>
public sealed record ModelCoordinateDto(
    long ModelId,
    long InversionId,
    double UtmX,
    double UtmY,
    double UtmZ,
    int LineNumber,
    int StationNumber,
    int Epsg);
