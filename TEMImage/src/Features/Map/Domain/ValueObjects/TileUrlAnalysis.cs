using TEMImage.Features.Map.Settings;

namespace TEMImage.Features.Map.Domain.ValueObjects;

/// <summary>
/// Immutable analysis result for a tile URL template: the detected base domain,
/// whether an API key is required, and the matched known provider (if any).
/// </summary>
public sealed record TileUrlAnalysis(
	string BaseDomain,
	bool RequiresApiKey,
	KnownBaseMapProviderTemplate? MatchedKnownProvider)
{
	/// <summary>
	/// Pure analysis of a tile URL template.
	/// </summary>
	public static TileUrlAnalysis Analyze(string urlTemplate)
	{
		if (string.IsNullOrWhiteSpace(urlTemplate))
			return new TileUrlAnalysis(string.Empty, false, null);

		// Only the exact {API_KEY} token marks a key as required. A key written literally into the
		// URL does not.
		var requiresApiKey = urlTemplate.Contains("{API_KEY}", StringComparison.OrdinalIgnoreCase);
		var domain = ExtractDomain(urlTemplate);
		var matchedProvider = MatchKnownProvider(urlTemplate);

		return new TileUrlAnalysis(domain, requiresApiKey, matchedProvider);
	}

	private static string ExtractDomain(string urlTemplate)
	{
		// Replace placeholders before parsing — Uri.TryCreate rejects '{' and '}'.
		var probe = urlTemplate
			.Replace("{API_KEY}", "KEY", StringComparison.OrdinalIgnoreCase)
			.Replace("{z}", "0", StringComparison.OrdinalIgnoreCase)
			.Replace("{x}", "0", StringComparison.OrdinalIgnoreCase)
			.Replace("{y}", "0", StringComparison.OrdinalIgnoreCase);

		return Uri.TryCreate(probe, UriKind.Absolute, out var uri)
			? uri.Host.ToLowerInvariant()
			: string.Empty;
	}

	private static KnownBaseMapProviderTemplate? MatchKnownProvider(string urlTemplate)
	{
		var normalized = NormalizeTemplate(urlTemplate);

		return KnownBaseMapProviders.All.FirstOrDefault(k =>
			string.Equals(NormalizeTemplate(k.UrlTemplate), normalized, StringComparison.OrdinalIgnoreCase));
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
