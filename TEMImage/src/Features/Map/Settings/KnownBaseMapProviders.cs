/*
 * Holds a fixed catalogue of basemap provider templates. Each template carries a URL pattern,
 * attribution, default opacity, zoom range and a flag saying whether an API key is needed.
 * Templates that need a key have an {API_KEY} placeholder in the URL. This is the same token the
 * layer factory replaces, ignoring case, before any tiles are requested.
 */
namespace TEMImage.Features.Map.Settings;

/// <summary>
/// The catalogue is static and built once, so every caller shares the same template instances.
/// </summary>
public static class KnownBaseMapProviders
{
    /// <summary>
    /// AsReadOnly stops callers from adding or removing entries, and the positional records cannot
    /// be changed after creation. The maximum zoom differs per entry, from 18 to 25; every minimum
    /// is 0, and no entry lists subdomains.
    /// </summary>
    public static IReadOnlyList<KnownBaseMapProviderTemplate> All { get; } = new List<KnownBaseMapProviderTemplate>
    {
        new(
            Id: "osm-standard",
            DisplayName: "OpenStreetMap",
            Description: "Free community-maintained map. No API key required.",
            UrlTemplate: "https://tile.openstreetmap.org/{z}/{x}/{y}.png",
            RequiresApiKey: false,
            Attribution: "© OpenStreetMap contributors",
            Opacity: 1.0d,
            MinZoom: 0,
            MaxZoom: 25,
            Subdomains: []),

        new(
            Id: "maptiler-basic",
            DisplayName: "MapTiler Basic",
            Description: "Vector-style map from MapTiler rendered as raster tiles.",
            UrlTemplate: "https://api.maptiler.com/maps/basic-v2/{z}/{x}/{y}.png?key={API_KEY}",
            RequiresApiKey: true,
            Attribution: "© MapTiler © OpenStreetMap contributors",
            Opacity: 1.0d,
            MinZoom: 0,
            MaxZoom: 20,
            Subdomains: []),

        new(
            Id: "maptiler-satellite",
            DisplayName: "MapTiler Hybrid",
            Description: "Satellite imagery with labels from MapTiler.",
            UrlTemplate: "https://api.maptiler.com/maps/hybrid/{z}/{x}/{y}.jpg?key={API_KEY}",
            RequiresApiKey: true,
            Attribution: "Imagery © MapTiler, Map data © OpenStreetMap contributors",
            Opacity: 1.0d,
            MinZoom: 0,
            MaxZoom: 18,
            Subdomains: []),

        new(
            Id: "mapbox-streets",
            DisplayName: "Mapbox Streets",
            Description: "Default Mapbox Streets v12 style (256px tiles).",
            UrlTemplate: "https://api.mapbox.com/styles/v1/mapbox/streets-v12/tiles/256/{z}/{x}/{y}?access_token={API_KEY}",
            RequiresApiKey: true,
            Attribution: "© Mapbox © OpenStreetMap",
            Opacity: 1.0d,
            MinZoom: 0,
            MaxZoom: 22,
            Subdomains: []),
    }.AsReadOnly();
}

/// <summary>
/// Pre-defined tile provider configurations with proper zoom limits and metadata.
/// </summary>
public sealed record KnownBaseMapProviderTemplate(
    string Id,
    string DisplayName,
    string Description,
    string UrlTemplate,
    bool RequiresApiKey,
    string Attribution,
    double Opacity,
    decimal MinZoom,
    decimal MaxZoom,
    IReadOnlyList<string> Subdomains);
