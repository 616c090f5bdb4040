namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// Top-level aggregate for all base-map configuration.
/// Contains a collection of <see cref="IBaseMapProviderSettings"/> plus
/// the currently selected provider.
/// </summary>
public interface IBaseMapSettings
{
    /// <summary>All providers that are configured and available for selection.</summary>
    IReadOnlyList<IBaseMapProviderSettings> Providers { get; }

    /// <summary>
    /// The <see cref="IBaseMapProviderSettings.Id"/> of the currently active provider.
    /// </summary>
    Guid DefaultProviderId { get; }

    /// <summary>
    /// Returns the provider that is currently selected, or the first enabled
    /// provider if the selected ID is invalid.
    /// </summary>
    IBaseMapProviderSettings GetDefaultProvider();
}
