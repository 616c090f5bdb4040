/*
 * Lists base map options and finds API keys by domain, either the first key or all of them. It
 * also analyzes URL templates and builds providers from them, either with an explicit key or
 * through an auto-create attempt whose result may be null.
 */
using System.Collections.Generic;
using TEMImage.Features.Projects.Domain.ValueObjects;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IBaseMapOptionsPort
{
    IReadOnlyList<BaseMapOptionInfo> GetOptions();
    string? FindApiKeyByDomain(string domain);
    IReadOnlyList<string> FindAllApiKeysByDomain(string domain);
    BaseMapOptionInfo CreateProviderFromUrl(string name, string urlTemplate, string? apiKey = null);
    BaseMapOptionInfo? TryAutoCreateProvider(string name, string urlTemplate);
    UrlAnalysisInfo AnalyzeUrl(string urlTemplate);
}
