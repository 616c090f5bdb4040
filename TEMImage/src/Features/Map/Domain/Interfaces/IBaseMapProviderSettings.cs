namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// Configuration for a single base-map tile provider (e.g. OpenStreetMap, Stamen, CartoDB).
/// </summary>
public interface IBaseMapProviderSettings
{
    /// <summary>Stable unique identifier for this provider.</summary>
    Guid Id { get; }

    /// <summary>Human-readable display name shown in the UI.</summary>
    string Name { get; }

    /// <summary>URL template.  Use {x}, {y}, {z} as tile coordinate placeholders.</summary>
    string UrlTemplate { get; }

    /// <summary>
    /// API key or access token, or empty string if none required.
    /// Can contain a <c>{api_key}</c> placeholder in the URL template that will be
    /// substituted at runtime.
    /// </summary>
    string ApiKey { get; }

    /// <summary>Tile opacity — 0.0 (fully transparent) to 1.0 (fully opaque).</summary>
    double Opacity { get; }

    /// <summary>Minimum zoom level supported by this provider.</summary>
    decimal MinZoom { get; }

    /// <summary>Maximum zoom level supported by this provider.</summary>
    decimal MaxZoom { get; }

    /// <summary>Attribution string required by the tile provider (shown in the map).</summary>
    string Attribution { get; }

    /// <summary>
    /// Subdomain rotation list used when the URL template contains
    /// {s} — for example <c>["a", "b", "c"]</c>.
    /// </summary>
    IReadOnlyList<string> Subdomains { get; }

    /// <summary>Whether this provider is currently available for selection.</summary>
    bool Enabled { get; }
}
