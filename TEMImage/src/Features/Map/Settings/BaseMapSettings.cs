using System.Linq;
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Features.Map.Domain.Interfaces;

namespace TEMImage.Features.Map.Settings;

/// <summary>
/// Represents a saved map provider configuration.
/// Contains all information needed to build a map layer for a base map provider.
/// </summary>
public class BaseMapProviderSettings : IBaseMapProviderSettings
{
    [AppSettingValue(DisplayName = "Provider Id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [AppSettingValue(DisplayName = "Display Name")]
    public string Name { get; set; } = string.Empty;

    [AppSettingValue(DisplayName = "Custom URL template", Description = "Use {z}/{x}/{y} tokens and optional {API_KEY}")]
    public string UrlTemplate { get; set; } = string.Empty;

    [AppSettingValue(DisplayName = "API key", Description = "Optional key injected into {API_KEY} tokens")]
    public string ApiKey { get; set; } = string.Empty;

    [AppSettingValue(DisplayName = "Opacity")]
    public double Opacity { get; set; } = 1.0;

    [AppSettingValue(DisplayName = "Minimum zoom")]
    public decimal MinZoom { get; set; } = 0;

    [AppSettingValue(DisplayName = "Maximum zoom")]
    public decimal MaxZoom { get; set; } = 25;

    [AppSettingValue(DisplayName = "Attribution / credits")]
    public string Attribution { get; set; } = string.Empty;

    [AppSettingValue(DisplayName = "Subdomains", Description = "Comma separated list of subdomains for the template")]
    public List<string> Subdomains { get; set; } = new();

    [AppSettingValue(DisplayName = "Enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The interface sees the same list as the mutable property, read-only, not a copy.
    /// </summary>
    IReadOnlyList<string> IBaseMapProviderSettings.Subdomains => Subdomains;
}

/// <summary>
/// Base map settings.
/// Contains saved map provider configurations, user preferences, and behavior settings.
/// </summary>
[AppSettingsFeature(FeatureName = "Basemaps", Description = "Configure map tile providers and defaults", ExcludeFromPreferences = true)]
public class BaseMapSettings : IBaseMapSettings
{
    private List<BaseMapProviderSettings> _providers = new();

    /// <summary>
    /// All saved configured providers that appear in the UI provider list.
    /// These are the actually connected/configured map services.
    /// </summary>
    [AppSettingValue(DisplayName = "Providers", DeveloperSetting = true)]
    public List<BaseMapProviderSettings> Providers
    {
        // Both accessors replace null, for example from deserialized settings, with an empty list,
        // so Providers is never null.
        get => _providers ??= new List<BaseMapProviderSettings>();
        set => _providers = value ?? new List<BaseMapProviderSettings>();
    }

    IReadOnlyList<IBaseMapProviderSettings> IBaseMapSettings.Providers => Providers;

    [AppSettingValue(DisplayName = "Default provider Id", DeveloperSetting = true)]
    public Guid DefaultProviderId { get; set; } = Guid.Empty;

    [AppSettingValue(DisplayName = "Auto-zoom to new GPS positions", Description = "Automatically zoom the map to newly loaded GPS positions when toggling visibility")]
    public bool AutoZoomToNewGpsPositions { get; set; } = true;

    [AppSettingValue(DisplayName = "Auto-center map on navigation", Description = "Pan the map to the highlighted line or distance segment when navigating, if it is off-screen")]
    public bool AutoCenterOnNavigation { get; set; } = true;

    [AppSettingValue(DisplayName = "Settings initialized", DeveloperSetting = true)]
    public bool Initialized { get; set; }

    /// <summary>
    /// Gets the configured default provider. Falls back to the first enabled provider.
    /// </summary>
    public BaseMapProviderSettings? GetDefaultProvider()
    {
        // An explicit id match wins even when that provider is disabled. Otherwise the first
        // enabled provider is used, then any provider. The result is null only when the list is
        // empty.
        var defaultByExplicitId = Providers.FirstOrDefault(p => p.Id == DefaultProviderId);
        if (defaultByExplicitId != null)
            return defaultByExplicitId;

        return Providers.FirstOrDefault(p => p.Enabled) ?? Providers.FirstOrDefault();
    }

    IBaseMapProviderSettings? IBaseMapSettings.GetDefaultProvider() => GetDefaultProvider();

    public void SeedDefaultsIfNeeded()
    {
        // Seeding runs when the settings are not yet initialized or when the provider list is
        // empty, so removing every provider causes a reseed on the next call.
        if (Initialized && Providers.Count > 0)
            return;

        var defaultProvider = KnownBaseMapProviders.All.FirstOrDefault(p => p.Id == "osm-standard");
        if (defaultProvider == null)
        {
            // No known default exists, so the settings are marked initialized with no providers
            // added.
            Initialized = true;
            return;
        }

        var firstProvider = new BaseMapProviderSettings
        {
            Name = defaultProvider.DisplayName,
            UrlTemplate = defaultProvider.UrlTemplate,
            ApiKey = string.Empty,
            Attribution = defaultProvider.Attribution,
            Opacity = defaultProvider.Opacity,
            MinZoom = defaultProvider.MinZoom,
            MaxZoom = defaultProvider.MaxZoom,
            Subdomains = defaultProvider.Subdomains?.ToList() ?? new List<string>(),
            Enabled = true
        };

        Providers.Add(firstProvider);
        // The seeded provider becomes the default, so GetDefaultProvider resolves it by id.
        DefaultProviderId = firstProvider.Id;
        Initialized = true;
    }

    /// <summary>
    /// Finds an API key by domain from matching providers. Returns null when:
    /// - No providers use the domain
    /// - Multiple providers with different API keys use the same domain
    /// This prevents assuming one API key works for all providers on a domain.
    /// Useful for when opening a provider with URL that have no API key param but other provider on the same domain requires an API key.
    /// </summary>
    public string? FindApiKeyByDomain(string? domain)
    {
        var candidates = FindAllApiKeysByDomain(domain);
        // The result is null for zero keys and also for several distinct keys. For example, two
        // providers on the same host with keys "a" and "b" yield null, not either key.
        if (candidates.Count != 1)
            return null;

        return candidates[0];
    }

    /// <summary>
    /// Finds all distinct API keys from providers matching the specified domain.
    /// </summary>
    public IReadOnlyList<string> FindAllApiKeysByDomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
            return Array.Empty<string>();

        // Keys are compared ordinally, so keys that differ only in case count as distinct
        // candidates.
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        foreach (var provider in Providers)
        {
            // Providers without a key or template cannot contribute a key and are skipped.
            if (string.IsNullOrWhiteSpace(provider.ApiKey) || string.IsNullOrWhiteSpace(provider.UrlTemplate))
                continue;

            var providerDomain = ExtractDomain(provider.UrlTemplate);
            // The domain must be a bare host. The provider host is already lower-cased, and the
            // comparison ignores case. A template that fails to parse yields an empty host and
            // never matches.
            if (!string.Equals(providerDomain, domain, StringComparison.OrdinalIgnoreCase))
                continue;

            candidates.Add(provider.ApiKey);
        }

        return candidates.ToList();
    }

    public BaseMapProviderSettings CreateProviderFromUrl(string? name, string urlTemplate, string? apiKey = null)
    {
        // Templates are compared after removing key parameters, so a URL carrying a key still
        // matches the built-in template it was copied from.
        var match = KnownBaseMapProviders.All.FirstOrDefault(k =>
            string.Equals(NormalizeTemplate(k.UrlTemplate), NormalizeTemplate(urlTemplate), StringComparison.OrdinalIgnoreCase));

        var provider = new BaseMapProviderSettings
        {
            Name = string.IsNullOrWhiteSpace(name) ? match?.DisplayName ?? "Custom Provider" : name!,
            UrlTemplate = urlTemplate,
            ApiKey = apiKey ?? string.Empty,
            Attribution = match?.Attribution ?? string.Empty,
            Opacity = match?.Opacity ?? 1.0,
            MinZoom = match?.MinZoom ?? 0,
            MaxZoom = match?.MaxZoom ?? 25,
            Subdomains = match?.Subdomains?.ToList() ?? new List<string>(),
            Enabled = true
        };

        Providers.Add(provider);

        // The new provider becomes the default only when no default id has been set yet.
        if (DefaultProviderId == Guid.Empty)
        {
            DefaultProviderId = provider.Id;
        }

        // Adding a provider counts as initialization, so SeedDefaultsIfNeeded will not add the
        // built-in default afterward.
        Initialized = true;
        return provider;
    }

    private static string ExtractDomain(string urlTemplate)
    {
        // Replace API_KEY token with placeholder to avoid URL parsing issues
        var urlToParse = urlTemplate
            .Replace("{API_KEY}", "KEY", StringComparison.OrdinalIgnoreCase)
            .Replace("{z}", "0", StringComparison.OrdinalIgnoreCase)
            .Replace("{x}", "0", StringComparison.OrdinalIgnoreCase)
            .Replace("{y}", "0", StringComparison.OrdinalIgnoreCase);

        if (!Uri.TryCreate(urlToParse, UriKind.Absolute, out var uri))
            return string.Empty;

        return uri.Host.ToLowerInvariant();
    }

    private static string NormalizeTemplate(string template)
    {
        return template
            .Replace("{API_KEY}", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("?key=", "?", StringComparison.OrdinalIgnoreCase)
            .Replace("?access_token=", "?", StringComparison.OrdinalIgnoreCase)
            .Replace("&&", "&", StringComparison.Ordinal)
            .TrimEnd('?', '&')
            .Trim();
    }
}
