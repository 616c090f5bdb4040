/*
 * Passes reads and writes of project and model node map styling through to the shared map
 * customization contract. When built with the parameterless constructor there is no contract. In
 * that case saves complete at once without doing anything and reads return empty dictionaries, so
 * callers use the same code either way.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.Map;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Thin adapter exposing project map customization,
/// delegating to the shared <see cref="IMapCustomizationServiceContract"/>.
/// </summary>
public class ProjectMapCustomizationService : IProjectMapCustomizationPort
{
    /// <summary>
    /// This field is null only when the parameterless constructor was used, and every method checks
    /// it before use.
    /// </summary>
    private readonly IMapCustomizationServiceContract? _mapCustomizationContract;

    public ProjectMapCustomizationService()
    {
    }

    public ProjectMapCustomizationService(IMapCustomizationServiceContract mapCustomizationContract)
    {
        _mapCustomizationContract = mapCustomizationContract;
    }

    /// <summary>
    /// The base color, symbol and size are followed by three style groups for stations, raw
    /// off-line points and highlights. Each group is a color ARGB, a symbol and a size, passed to
    /// the contract in the same order.
    /// </summary>
    public Task SaveProjectMapCustomizationAsync(
        long projectId,
        int colorArgb,
        int symbol,
        double size,
        int stationColorArgb,
        int stationSymbol,
        double stationSize,
        int rawOffLineColorArgb,
        int rawOffLineSymbol,
        double rawOffLineSize,
        int highlightColorArgb,
        int highlightSymbol,
        double highlightSize)
    {
        if (_mapCustomizationContract == null)
            return Task.CompletedTask;

        return _mapCustomizationContract.SaveProjectMapCustomizationAsync(
            projectId,
            colorArgb,
            symbol,
            size,
            stationColorArgb,
            stationSymbol,
            stationSize,
            rawOffLineColorArgb,
            rawOffLineSymbol,
            rawOffLineSize,
            highlightColorArgb,
            highlightSymbol,
            highlightSize);
    }

    public Task SaveModelNodeMapCustomizationAsync(
        long inversionRunId,
        bool isChecked,
        int colorArgb,
        int symbol,
        double size)
    {
        if (_mapCustomizationContract == null)
            return Task.CompletedTask;

        return _mapCustomizationContract.SaveModelNodeMapCustomizationAsync(
            inversionRunId,
            isChecked,
            colorArgb,
            symbol,
            size);
    }

    /// <summary>
    /// Each value holds the base color, symbol and size as non-nullable members. The station, raw
    /// off-line and highlight members are nullable and may be unset.
    /// </summary>
    public Task<IReadOnlyDictionary<long, (int ColorArgb, int Symbol, double Size, int? StationColorArgb, int? StationSymbol, double? StationSize, int? RawOffLineColorArgb, int? RawOffLineSymbol, double? RawOffLineSize, int? HighlightColorArgb, int? HighlightSymbol, double? HighlightSize)>>
        GetProjectMapCustomizationsAsync(IReadOnlyCollection<long> projectIds)
    {
        // A new empty dictionary is made on each call. It is typed with an unnamed tuple, which
        // still matches the named tuple in the signature because element names do not change the
        // type.
        if (_mapCustomizationContract == null)
            return Task.FromResult<IReadOnlyDictionary<long, (int, int, double, int?, int?, double?, int?, int?, double?, int?, int?, double?)>>(
                new Dictionary<long, (int, int, double, int?, int?, double?, int?, int?, double?, int?, int?, double?)>());

        return _mapCustomizationContract.GetProjectMapCustomizationsAsync(projectIds);
    }

    public Task<IReadOnlyDictionary<long, (bool IsChecked, int ColorArgb, int Symbol, double Size)>>
        GetModelNodeMapCustomizationsAsync(IReadOnlyCollection<long> inversionRunIds)
    {
        // Model nodes use the same fallback, so a missing contract gives an empty result rather
        // than an exception.
        if (_mapCustomizationContract == null)
            return Task.FromResult<IReadOnlyDictionary<long, (bool, int, int, double)>>(
                new Dictionary<long, (bool, int, int, double)>());

        return _mapCustomizationContract.GetModelNodeMapCustomizationsAsync(inversionRunIds);
    }
}
