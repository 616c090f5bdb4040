/*
 * Translates base-map option data from the shared map contract into the project feature's own
 * value objects, so the project domain only sees BaseMapOptionInfo and UrlAnalysisInfo. Each
 * method makes one call to the contract and copies the returned fields into a new record. The two
 * API-key lookups pass their results through unchanged.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Shared.Contracts.Export;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Service;

public sealed class BaseMapOptionsPortAdapter(IBaseMapOptionsContract contract) : IBaseMapOptionsPort
{
    private readonly IBaseMapOptionsContract _contract = contract;

    public IReadOnlyList<BaseMapOptionInfo> GetOptions()
    {
        return _contract.GetOptions()
            .Select(o => new BaseMapOptionInfo(o.Name, o.Opacity, o.IsDefault, o.UrlTemplate))
            .ToList();
    }

    public string? FindApiKeyByDomain(string domain) => _contract.FindApiKeyByDomain(domain);
    public IReadOnlyList<string> FindAllApiKeysByDomain(string domain) => _contract.FindAllApiKeysByDomain(domain);

    public BaseMapOptionInfo CreateProviderFromUrl(string name, string urlTemplate, string? apiKey = null)
    {
        var dto = _contract.CreateProviderFromUrl(name, urlTemplate, apiKey);
        return new BaseMapOptionInfo(dto.Name, dto.Opacity, dto.IsDefault, dto.UrlTemplate);
    }

    public BaseMapOptionInfo? TryAutoCreateProvider(string name, string urlTemplate)
    {
        var dto = _contract.TryAutoCreateProvider(name, urlTemplate);
        // A null from the contract means no provider could be created automatically, and it stays
        // null instead of becoming an empty option.
        return dto is null ? null : new BaseMapOptionInfo(dto.Name, dto.Opacity, dto.IsDefault, dto.UrlTemplate);
    }

    public UrlAnalysisInfo AnalyzeUrl(string urlTemplate)
    {
        var dto = _contract.AnalyzeUrl(urlTemplate);
        return new UrlAnalysisInfo(dto.Domain, dto.RequiresApiKey, dto.KnownProviderName);
    }
}
