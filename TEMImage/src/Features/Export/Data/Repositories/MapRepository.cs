/*
 * Fetches base map tiles as SkiaSharp bitmaps for export. It reads the default provider's URL
 * template from settings and fills in the tile coordinates, a subdomain and the API key. It then
 * returns a bitmap already cached under that final URL, or downloads and decodes one and caches
 * it. Missing configuration, download errors and undecodable data are logged and returned as null
 * rather than thrown.
 */
using Microsoft.Extensions.Logging;
using SkiaSharp;
using TEMImage.Features.Export.Domain.Formatting;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Features.Map.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;

namespace TEMImage.Features.Export.Data.Repositories;

public class MapRepository : IMapRepository
{
    /// <summary>
    /// Keyed by the fully substituted URL, compared case-insensitively, so a different API key or
    /// template gives separate entries.
    /// </summary>
    private readonly Dictionary<string, SKBitmap> _tileCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ISettingReader<BaseMapSettings> _basemapSettings;
    private readonly IExportHttpClient _httpClient;
    private readonly ILogger<MapRepository> _logger;

    /// <summary>
    /// Limits the missing-URL warning to once per stretch of missing configuration; it is cleared
    /// when a URL is found, so the warning repeats if the template later disappears again.
    /// </summary>
    private bool _missingUrlReported;

    public MapRepository(ISettingReader<BaseMapSettings> basemapSettings, ILogger<MapRepository> logger, IExportHttpClientFactory httpClientFactory)
    {
        _basemapSettings = basemapSettings;
        _logger = logger;
        _httpClient = httpClientFactory.CreateClient("MapRepository");
    }

    public string? GetBaseMapUrlTemplate()
    {
        return _basemapSettings.Value.GetDefaultProvider()?.UrlTemplate;
    }

    public async Task<SKBitmap?> GetTile(int x, int y, int z)
    {
        //Construct tile url from template and x, y, z values
        var url = GetBaseMapUrlTemplate();
        if (string.IsNullOrEmpty(url))
        {
            if (_missingUrlReported == false)
            {
                _logger.LogWarning("No base map URL is configured; exported maps have no background tiles");
                _missingUrlReported = true;
            }
            return null;
        }
        _missingUrlReported = false;

        url = url.Replace("{x}", ExportFormatter.Int(x));
        url = url.Replace("{y}", ExportFormatter.Int(y));
        url = url.Replace("{z}", ExportFormatter.Int(z));

        if (url.Contains("{s}", StringComparison.OrdinalIgnoreCase))
        {
            var subdomains = new[] { "a", "b", "c" };
            // Spreads requests over the subdomains by tile position, e.g. x=3, y=5 gives 8 % 3 =
            // 2, so "c"; Math.Abs keeps the index non-negative when the sum is negative.
            var subdomain = subdomains[Math.Abs(x + y) % subdomains.Length];
            url = url.Replace("{s}", subdomain);
        }

        // When there is no provider or key, the null replacement removes the placeholder from the
        // URL.
        url = url.Replace("{apikey}", _basemapSettings.Value.GetDefaultProvider()?.ApiKey);

        //try to load the tile from cache or if that fails try to load it from the url
        if (_tileCache.TryGetValue(url, out var skBitmap))
        {
            return skBitmap;
        }

        try
        {
            byte[] bytes = await _httpClient.GetByteArrayAsync(url);
            skBitmap = SKBitmap.Decode(bytes);
            // Decode returns null for data it cannot read; such tiles are not cached, so a later
            // call downloads them again.
            if (skBitmap is null)
            {
                _logger.LogWarning("Base map tile {Z}/{X}/{Y} from {TileUrl} could not be decoded ({ByteCount} bytes)",
                    z, x, y, GetBaseMapUrlTemplate(), bytes.Length);
                return null;
            }
            _tileCache[url] = skBitmap;
            return skBitmap;
        }
        catch (Exception ex)
        {
            // Logs the template rather than the substituted URL, so the API key is not written
            // into the log.
            _logger.LogWarning(ex, "Failed to load base map tile {Z}/{X}/{Y} from {TileUrl}", z, x, y, GetBaseMapUrlTemplate());
            return null;
        }
    }
}
