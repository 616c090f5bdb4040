/*
 * Lists base map options, finds one or all API keys for a domain, analyzes a URL template, and
 * builds a provider entry from a URL either with a given key or automatically.
 */
namespace TEMImage.Shared.Contracts.Map;

public interface IBaseMapOptionsContract
{
    IEnumerable<BaseMapOptionDto> GetOptions();
    string? FindApiKeyByDomain(string? domain);
    IReadOnlyList<string> FindAllApiKeysByDomain(string? domain);
    BaseMapOptionDto CreateProviderFromUrl(string name, string urlTemplate, string? apiKey = null);
    BaseMapOptionDto TryAutoCreateProvider(string name, string urlTemplate);
    UrlAnalysisDto AnalyzeUrl(string urlTemplate);
}
