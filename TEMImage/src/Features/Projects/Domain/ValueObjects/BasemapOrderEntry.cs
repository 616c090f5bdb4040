namespace TEMImage.Features.Projects.Domain.ValueObjects;

/// <summary>
/// Lightweight representation of a basemap's order, visibility, and opacity.
/// </summary>
public sealed record BasemapOrderEntry(
    string Name,
    int SortOrder,
    bool IsChecked,
    double Opacity,
    string UrlTemplate);
