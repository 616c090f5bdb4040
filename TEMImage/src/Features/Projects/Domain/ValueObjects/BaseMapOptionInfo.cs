namespace TEMImage.Features.Projects.Domain.ValueObjects;

/// <summary>
/// Lightweight selectable basemap entry exposed to Project Settings and Map.
/// </summary>
public sealed record BaseMapOptionInfo(string Name, double Opacity, bool IsDefault, string UrlTemplate = "");
