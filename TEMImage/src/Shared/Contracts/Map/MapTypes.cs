namespace TEMImage.Shared.Contracts.Map;

/// <summary>
/// Describes a base map option for the UI.
/// </summary>
public sealed record BaseMapOptionDto(
    string Name,
    double Opacity,
    bool IsDefault,
    string UrlTemplate,
    bool IsAvailable = true);

/// <summary>
/// Describes the result of analysing a tile URL.
/// </summary>
public sealed record UrlAnalysisDto(
    string? Domain,
    bool RequiresApiKey,
    string? KnownProviderName);

/// <summary>
/// Describes a map layer option (e.g. Z=0 m, Z=10 m).
/// Lightweight — layer index and depth in metres.
/// </summary>
public sealed record MapLayerItemDto(int LayerIndex, double CenterDepthMeters);
