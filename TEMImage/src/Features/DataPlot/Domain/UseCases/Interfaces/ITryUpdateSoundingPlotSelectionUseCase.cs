using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

/// <summary>
/// Writes sounding-plot filter changes. Each method reports through its bool whether the change was
/// applied.
/// </summary>
public interface ITryUpdateSoundingPlotSelectionUseCase
{
    /// <summary>
    /// Applies sounding-plot station filter changes.
    /// <paramref name="stationIds" /> may be empty when filters are cleared for the entire project.
    /// </summary>
    Task<bool> ExecuteAsync(
        int projectId,
        long[] stationIds,
        MomentType? moment,
        CancellationToken ct = default);

    /// <summary>
    /// Applies raw-point filter changes for the given raw data and their related stations.
    /// </summary>
    Task<bool> ExecuteRawAsync(
        int projectId,
        long[] rawDataIds,
        long[] relatedStationIds,
        MomentType? moment,
        CancellationToken ct = default);

    /// <summary>
    /// Clears sounding-plot filters for the given stations and selected raw points.
    /// </summary>
    Task<bool> ExecuteClearAsync(
        int projectId,
        long[] stationIds,
        long[] rawDataIds,
        CancellationToken ct = default);
}
