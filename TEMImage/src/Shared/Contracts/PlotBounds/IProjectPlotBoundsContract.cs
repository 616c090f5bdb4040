/*
 * Gives per-project plot bounds through a stored-only read, a get-or-calculate-and-store, and a
 * recalculate-and-store, plus a separate set of overrides that can be read, set or cleared.
 */
namespace TEMImage.Shared.Contracts.PlotBounds;

public interface IProjectPlotBoundsContract
{
    Task<ProjectPlotBounds> TryGetStoredAsync(int projectId, CancellationToken ct = default);
    Task<ProjectPlotBounds> GetOrCalculateAndStoreAsync(int projectId, CancellationToken ct = default);
    Task<ProjectPlotBounds> RecalculateAndStoreAsync(int projectId, CancellationToken ct = default);
    Task<ProjectPlotBoundsOverrides> TryGetOverridesAsync(int projectId, CancellationToken ct = default);
    Task SetOverridesAsync(int projectId, ProjectPlotBoundsOverrides overrides, CancellationToken ct = default);
    Task ClearOverridesAsync(int projectId, CancellationToken ct = default);
}
