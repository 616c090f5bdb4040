using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Features.Map.Domain.UseCases.Interfaces;
using TEMImage.Shared.ApplicationSettings.Interfaces;


namespace TEMImage.Features.Map.Domain.UseCases.Implementations;

public class GetBaseMapOptionsUseCase : IGetBaseMapOptionsUseCase
{
	private readonly ISettingReader<IBaseMapSettings> _settings;

	public GetBaseMapOptionsUseCase(ISettingReader<IBaseMapSettings> settings)
	{
		_settings = settings ?? throw new ArgumentNullException(nameof(settings));
	}

	/// <summary>
	/// This is a lazy iterator, so settings are read on each enumeration. Callers here materialise
	/// it once per call with ToList.
	/// </summary>
	public IEnumerable<BaseMapOption> Execute()
	{
		var settings = _settings.Value;
		var configuredProviders = settings.Providers;

		if (configuredProviders is null)
		{
			yield break;
		}

		var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var nextSuffixByBaseName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		// Null entries, disabled providers and providers with a blank URL template are skipped,
		// and they never take a name.
		foreach (var provider in configuredProviders.Where(p => p is not null))
		{
			if (!provider.Enabled || string.IsNullOrWhiteSpace(provider.UrlTemplate))
			{
				continue;
			}

			var (minZoom, maxZoom) = NormalizeZoomRange(provider.MinZoom, provider.MaxZoom);
			var rawName = string.IsNullOrWhiteSpace(provider.Name) ? "Custom Provider" : provider.Name.Trim();
			var optionName = rawName;

			// Provider names must be unique or the selector/model keyed on name would collapse duplicates.
			if (!usedNames.Add(optionName))
			{
				// The next suffix is remembered per base name. Example: three entries named "OSM"
				// become "OSM", "OSM (2)" and "OSM (3)". A name that is already taken, such as a
				// provider literally named "OSM (2)", is skipped by the loop.
				var suffix = nextSuffixByBaseName.TryGetValue(rawName, out var existingSuffix) ? existingSuffix : 2;

				do
				{
					optionName = $"{rawName} ({suffix})";
					suffix++;
				}
				while (!usedNames.Add(optionName));

				nextSuffixByBaseName[rawName] = suffix;
			}

			var nameTemplate = provider.UrlTemplate?.Trim();
			if (!string.IsNullOrWhiteSpace(nameTemplate))
			{
			yield return new BaseMapOption(
				optionName,
				NormalizeOpacity(provider.Opacity),
				minZoom,
				maxZoom,
				nameTemplate,
				string.IsNullOrWhiteSpace(provider.ApiKey) ? null : provider.ApiKey.Trim(),
				provider.Subdomains?
					.Where(s => !string.IsNullOrWhiteSpace(s))
					?? [],
				string.IsNullOrWhiteSpace(provider.Attribution) ? null : provider.Attribution.Trim(),
				isDefault: provider.Id == settings.DefaultProviderId,
				id: provider.Id);
		}
		}
	}

	/// <summary>
	/// Sanitise a provider's min/max zoom limits before they reach Mapsui's tile source: MinZoom must not be
	/// negative, and MaxZoom must not be less than MinZoom. Configured limits that break those rules are
	/// pulled into a valid range rather than rejected outright.
	/// </summary>
	private static (int Min, int Max) NormalizeZoomRange(decimal minZoom, decimal maxZoom)
	{
		// Math.Round uses banker's rounding, so 2.5 becomes 2. Casting to int throws
		// OverflowException for values beyond the int range.
		var normalisedMin = Math.Max((int)Math.Round(minZoom), 0);
		var normalisedMax = Math.Max((int)Math.Round(maxZoom), normalisedMin);

		return (normalisedMin, normalisedMax);
	}

	/// <summary>
	/// Sanitise an opacity so the renderer never receives a non-finite or otherwise unusable value.
	/// Anything outside (0, 1] (NaN/Infinity from bad config, zero, negatives, or >1) falls back to opaque (1.0),
	/// which is the fail-safe default — a provider loaded without opacity must never appear invisible.
	/// </summary>
	private static double NormalizeOpacity(double opacity) =>
		opacity is > 0 and <= 1 ? opacity : 1.0;
}
