namespace TEMImage.Shared.Events.Events.Map;

/// <summary>
/// Immutable snapshot of one basemap option used by menu-sync events.
/// </summary>
public sealed record BasemapOptionSnapshot(string Name, double Opacity, bool IsDefault);
