using TEMImage.Features.SoundingPlot.Domain.Entities;

namespace TEMImage.Features.SoundingPlot.Domain.Interfaces;

/// <summary>
/// Contract for per-project bounds-cache access consumed by a chart view.
/// </summary>
public interface ISoundingPlotBoundsPort
{
    /// <summary>
    /// Returns cached bounds for the project, calculating and saving them if the cache is empty.
    /// </summary>
    Task<SoundingPlotBounds> GetOrCalculateAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Recalculates bounds from the project's stations and stores the result.
    /// </summary>
    Task<SoundingPlotBounds> RecalculateAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Returns the saved user-axis overrides for the project,
    /// or a zero-value <see cref="SoundingAxisOverrides"/> if none are set.
    /// </summary>
    Task<SoundingAxisOverrides> TryGetOverridesAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Saves user-axis overrides for the project.
    /// </summary>
    Task SetOverridesAsync(int projectId, SoundingAxisOverrides overrides,
        CancellationToken ct = default);

    /// <summary>
    /// Removes all persisted user-axis overrides for the project.
    /// </summary>
    Task ClearOverridesAsync(int projectId, CancellationToken ct = default);
}
