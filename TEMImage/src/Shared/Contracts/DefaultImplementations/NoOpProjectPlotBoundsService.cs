/*
 * Fulfils the plot bounds contract without keeping any state, so the project id never changes a
 * result. Reads return null, writes finish at once and discard their input, and the two calculate
 * methods build a bounds record that is null everywhere except one DateTime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Contracts.PlotBounds;

namespace TEMImage.Shared.Contracts.DefaultImplementations;

public sealed class NoOpProjectPlotBoundsService : IProjectPlotBoundsContract
{
    /// <summary>
    /// Always null, as if nothing had ever been stored for the project.
    /// </summary>
    public Task<ProjectPlotBounds?> TryGetStoredAsync(int projectId, CancellationToken ct = default)
        => Task.FromResult<ProjectPlotBounds?>(null);

    /// <summary>
    /// A new record is built on each call, so two calls give different UTC times.
    /// </summary>
    public Task<ProjectPlotBounds?> GetOrCalculateAndStoreAsync(int projectId, CancellationToken ct = default)
        => Task.FromResult<ProjectPlotBounds?>(
            new ProjectPlotBounds(
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                DateTime.UtcNow,
                null,
                null,
                null,
                null)
        );

    /// <summary>
    /// Same output as GetOrCalculateAndStoreAsync; nothing is computed or persisted.
    /// </summary>
    public Task<ProjectPlotBounds?> RecalculateAndStoreAsync(int projectId, CancellationToken ct = default)
        => Task.FromResult<ProjectPlotBounds?>(
            new ProjectPlotBounds(
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                DateTime.UtcNow,
                null,
                null,
                null,
                null)
        );

    /// <summary>
    /// Null even after SetOverridesAsync, since overrides are never kept.
    /// </summary>
    public Task<ProjectPlotBoundsOverrides?> TryGetOverridesAsync(int projectId, CancellationToken ct = default)
        => Task.FromResult<ProjectPlotBoundsOverrides?>(null);

    /// <summary>
    /// The overrides argument is dropped here, so a later TryGetOverridesAsync still returns null.
    /// </summary>
    public Task SetOverridesAsync(int projectId, ProjectPlotBoundsOverrides overrides, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task ClearOverridesAsync(int projectId, CancellationToken ct = default)
        => Task.CompletedTask;
}
