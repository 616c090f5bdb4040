/*
 * Turns a basemap option into a Mapsui tile layer backed by a BruTile HTTP tile source.
 * CreateLayer checks the option and asks CreateCustomTileSource for a source. That method fills
 * the API key into the URL and builds a Web Mercator schema bounded by the option's zoom range.
 * CreateLayer then wraps the source with a name and an opacity.
 */
using BruTile;
using BruTile.Web;
using Mapsui.Layers;
using Mapsui.Tiling.Layers;
using TEMImage.Features.Map.Domain.Entities;

namespace TEMImage.Features.Map.Service;

public class BaseMapLayerFactory : IBaseMapLayerFactory
{
    public ILayer CreateLayer(BaseMapOption option)
    {
        ArgumentNullException.ThrowIfNull(option);

        var tileSource = CreateCustomTileSource(option);
        // A blank UrlTemplate yields no source, so an option without a URL fails here instead of
        // producing an empty layer.
        if (tileSource is null)
        {
            throw new InvalidOperationException("Unable to create tile source for the requested basemap.");
        }

        // Opacity outside (0, 1] falls back to 1. For example, 0.4 stays 0.4, while 0 or 1.5
        // become fully opaque.
        var tileLayer = new TileLayer(tileSource)
        {
            Name = string.IsNullOrWhiteSpace(option.Name) ? "Base" : option.Name,
            Opacity = option.Opacity is > 0 and <= 1 ? option.Opacity : 1
        };

        return tileLayer;
    }

    private static ITileSource? CreateCustomTileSource(BaseMapOption option)
    {
        if (string.IsNullOrWhiteSpace(option.UrlTemplate))
        {
            return null;
        }

        var urlTemplate = option.UrlTemplate;
        if (!string.IsNullOrWhiteSpace(option.ApiKey))
        {
            // The key is written straight into the URL, so the tile source below gets apiKey null.
            // The match ignores case, so "{api_key}" is replaced as well.
            urlTemplate = urlTemplate.Replace("{API_KEY}", option.ApiKey, StringComparison.OrdinalIgnoreCase);
        }

        var schema = CreateSchema(option);
        var subdomains = option.Subdomains.Count > 0 ? option.Subdomains : null;

        return new HttpTileSource(
            schema,
            urlTemplate,
            subdomains,
            apiKey: null,
            name: option.Name);
    }

    /// <summary>
    /// Propagates BruTile zoom constraints to the tile schema so BruTile does NOT
    /// request tiles beyond these levels (e.g. OSM blocks &gt; zoom 19 with 403).
    /// </summary>
    private static BruTile.Predefined.GlobalSphericalMercator CreateSchema(BaseMapOption option)
    {
        // A missing or inverted range keeps the schema's default levels. For example, MinZoom -2
        // with MaxZoom 19 gives levels 0 to 19, but MinZoom 5 with MaxZoom 5 gives the defaults.
        if (option.MaxZoom <= 0 || option.MaxZoom <= option.MinZoom)
        {
            return new BruTile.Predefined.GlobalSphericalMercator();
        }

        return new BruTile.Predefined.GlobalSphericalMercator(Math.Max(option.MinZoom, 0), option.MaxZoom);
    }
}
