/*
 * Opens the basemap manager dialog, optionally prefilled with a provider name and URL template and
 * given the current project's provider names.
 */
namespace TEMImage.Shared.Contracts.Map;

public interface IBasemapManagerDialogService
{
    Task ShowAsync(
        IReadOnlyCollection<string>? currentProjectProviderNames = null,
        CancellationToken ct = default);

    Task ShowWithPrefillAsync(
        string name,
        string urlTemplate,
        IReadOnlyCollection<string>? currentProjectProviderNames = null,
        CancellationToken ct = default);
}
