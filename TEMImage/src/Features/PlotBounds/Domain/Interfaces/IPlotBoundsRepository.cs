/*
 * Declares the per-project storage operations the plot-bounds feature relies on. It reads and
 * upserts stored bounds, reads the latest protocol gate times, and reads station samples.
 * Overrides have their own get, upsert and clear calls, separate from the stored bounds.
 * IsConnected exposes a connection state alongside these asynchronous, cancellable calls.
 */
using TEMImage.Features.PlotBounds.Domain.Entities;

namespace TEMImage.Features.PlotBounds.Domain.Interfaces;

/// <summary>Internal DB primitive used by the feature controller only.</summary>
internal interface IPlotBoundsRepository
{
    bool IsConnected { get; }

    Task<ProjectPlotBoundsDomain> TryGetStoredBoundsAsync(int projectId, CancellationToken ct = default);
    Task UpsertStoredBoundsAsync(int projectId, ProjectPlotBoundsDomain bounds, CancellationToken ct = default);

    Task<ProtocolGateTimesDomain> TryGetLatestProtocolGateTimesAsync(int projectId, CancellationToken ct = default);

    /// <summary>Returns UTC-normalized station samples (valid lat/lon only).</summary>
    Task<IReadOnlyList<StationSampleDomain>> GetStationSamplesAsync(int projectId, CancellationToken ct = default);

    Task<ProjectPlotBoundsOverridesDomain> TryGetOverridesAsync(int projectId, CancellationToken ct = default);
    Task UpsertOverridesAsync(int projectId, ProjectPlotBoundsOverridesDomain overrides, CancellationToken ct = default);
    Task ClearOverridesAsync(int projectId, CancellationToken ct = default);
}
