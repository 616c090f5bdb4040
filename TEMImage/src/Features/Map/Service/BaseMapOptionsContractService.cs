/*
 * Serves basemap options and provider settings to other features as shared DTOs. Option lists come
 * from the get-options use case. API key lookups and provider creation go through the stored
 * BaseMapSettings, and URL checks go through TileUrlAnalysis. TryAutoCreateProvider stores a
 * provider only when its URL needs no key; otherwise the caller must obtain a key and call
 * CreateProviderFromUrl.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Map.Domain.UseCases.Interfaces;
using TEMImage.Features.Map.Domain.ValueObjects;
using TEMImage.Features.Map.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.Map;

namespace TEMImage.Features.Map.Service;

public sealed class BaseMapOptionsContractService : IBaseMapOptionsContract
{
    private readonly IGetBaseMapOptionsUseCase _getBaseMapOptions;
    private readonly ISetting<BaseMapSettings> _settings;
    private readonly ILogger<BaseMapOptionsContractService> _logger;

    public BaseMapOptionsContractService(
        IGetBaseMapOptionsUseCase getBaseMapOptions,
        ISetting<BaseMapSettings> settings,
        ILogger<BaseMapOptionsContractService> logger)
    {
        _getBaseMapOptions = getBaseMapOptions;
        _settings = settings;
        _logger = logger;
    }

    public IEnumerable<BaseMapOptionDto> GetOptions()
    {
        // A null UrlTemplate becomes an empty string, and every option is reported with IsAvailable
        // set to true.
        var raw = _getBaseMapOptions.Execute()
            .Select(o => new BaseMapOptionDto(
                Name: o.Name,
                Opacity: o.Opacity,
                IsDefault: o.IsDefault,
                UrlTemplate: o.UrlTemplate ?? string.Empty,
                IsAvailable: true))
            .ToList();

        // Only the count and the option names are logged, not their URL templates.
        _logger.LogDebug("Resolved {Count} basemap options: {Names}", raw.Count, string.Join(", ", raw.Select(r => r.Name)));
        return raw;
    }

    public string? FindApiKeyByDomain(string domain) => _settings.Value.FindApiKeyByDomain(domain);

    public IReadOnlyList<string> FindAllApiKeysByDomain(string domain) => _settings.Value.FindAllApiKeysByDomain(domain);

    public BaseMapOptionDto CreateProviderFromUrl(string name, string urlTemplate, string? apiKey = null)
    {
        BaseMapProviderSettings? provider = null;
        // provider is assigned inside the delegate, so the null-forgiving use below relies on
        // Modify having run it before returning. The snapshot returned from the delegate becomes
        // the new settings value.
        _settings.Modify(snapshot =>
        {
            provider = snapshot.CreateProviderFromUrl(name, urlTemplate, apiKey);
            return snapshot;
        });

        // Settings are read again after the change, so IsDefault is judged against the default
        // provider id as it stands once the new provider exists.
        var updated = _settings.Value;
        var providerCount = updated.Providers?.Count ?? 0;
        // Only whether a key was supplied is logged, never the key itself.
        _logger.LogInformation("Added basemap provider {Name} (has API key: {HasApiKey}); {ProviderCount} providers configured",
            provider?.Name, !string.IsNullOrWhiteSpace(apiKey), providerCount);

        return new BaseMapOptionDto(
            Name: provider!.Name,
            Opacity: provider.Opacity,
            IsDefault: provider.Id == updated.DefaultProviderId,
            UrlTemplate: provider.UrlTemplate,
            IsAvailable: true);
    }

    public BaseMapOptionDto? TryAutoCreateProvider(string name, string urlTemplate)
    {
        var analysis = TileUrlAnalysis.Analyze(urlTemplate);
        // A null result means the URL needs a key and nothing was stored.
        if (analysis.RequiresApiKey)
            return null;

        return CreateProviderFromUrl(name, urlTemplate, null);
    }

    public UrlAnalysisDto AnalyzeUrl(string urlTemplate)
    {
        var analysis = TileUrlAnalysis.Analyze(urlTemplate);
        // KnownProviderName is null when the analysis matched no known provider.
        return new UrlAnalysisDto(
            Domain: analysis.BaseDomain,
            RequiresApiKey: analysis.RequiresApiKey,
            KnownProviderName: analysis.MatchedKnownProvider?.DisplayName);
    }
}
