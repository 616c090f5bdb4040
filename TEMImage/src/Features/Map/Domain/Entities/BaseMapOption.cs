using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TEMImage.Features.Map.Domain.Entities;
/// <summary>
/// Basemap definition exposed to the map consumers via the MapView facade.
/// </summary>
public class BaseMapOption
{
    /// <summary>Unique identifier for the widget choice.</summary>
    public Guid Id { get; }

    /// <summary>Name for the basemap.</summary>
    public string Name { get; }

    /// <summary>URL template for loading map tiles.</summary>
    public string UrlTemplate { get; }

    /// <summary>API key required to use the tile provider.</summary>
    public string? ApiKey { get; }

    /// <summary>Opacity for the tiles when loaded in the map.</summary>
    public double Opacity { get; }

    /// <summary>Minimum zoom level for the tiles.</summary>
    public int MinZoom { get; }

    /// <summary>Maximum zoom level for the tiles.</summary>
    public int MaxZoom { get; }

    /// <summary>Array of subdomain addresses to use when loading tiles.</summary>
    public IReadOnlyList<string> Subdomains { get; }

    /// <summary>Attribution notice for the tile provider.</summary>
    public string? Attribution { get; }

    /// <summary>True if the tiles should be selected as the default basemap.</summary>
    public bool IsDefault { get; }


    /// <summary>
    /// Only opacity and the URL template are validated; the name and zoom bounds are stored exactly
    /// as passed.
    /// </summary>
    public BaseMapOption(
        string name,
        double opacity,
        int minZoom,
        int maxZoom,
        string urlTemplate,
        string? apiKey = null,
        IEnumerable<string>? subdomains = null,
        string? attribution = null,
        bool isDefault = false,
        Guid? id = null)
    {
        // Both bounds are inclusive, so 0.0 and 1.0 are accepted.
        if (opacity < 0.0 || opacity > 1.0)
            throw new ArgumentOutOfRangeException(nameof(opacity), opacity, "Opacity must be between 0.0 and 1.0.");

        // A null, empty or whitespace-only template is rejected.
        if (string.IsNullOrWhiteSpace(urlTemplate))
            throw new ArgumentException("A tile URL template is required for basemaps.", nameof(urlTemplate));

        // A missing or Guid.Empty id is replaced with a new random one, so two options built
        // without an id never share an Id.
        Id = id is { } guid && guid != Guid.Empty ? guid : Guid.NewGuid();
        Name = name;
        UrlTemplate = urlTemplate;
        ApiKey = apiKey;
        Opacity = opacity;
        MinZoom = minZoom;
        MaxZoom = maxZoom;
        Attribution = attribution;
        IsDefault = isDefault;
        // The subdomains are copied into an array, so later changes to the passed sequence do not
        // show here. Null gives an empty list.
        Subdomains = subdomains is null
            ? Array.Empty<string>()
            : new ReadOnlyCollection<string>(subdomains.ToArray());
    }
}
