namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// What a basemap tile address says about itself: its domain, whether it needs an API key and the
/// provider it belongs to, where known.
/// </summary>
public sealed record UrlAnalysisInfo(string? Domain, bool RequiresApiKey, string? KnownProviderName);
