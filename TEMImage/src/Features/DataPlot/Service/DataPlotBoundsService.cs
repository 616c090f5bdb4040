/*
 * Reads and writes each project's custom Y-axis limits for the data plot, with one pair for the
 * low moment and one for the high moment. It goes through the shared plot-bounds contract and
 * returns the stored overrides as a DataPlotBoundsState. The stored record also holds
 * sounding-plot limits, and every write here copies them unchanged.
 */
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.PlotBounds;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Service;

internal sealed class DataPlotBoundsService : IDataPlotBoundsService
{
    private readonly IProjectPlotBoundsContract _plotBounds;

    public DataPlotBoundsService(IProjectPlotBoundsContract plotBounds)
    {
        _plotBounds = plotBounds;
    }

    public async Task<DataPlotBoundsState> GetOrCalculateAsync(
        int projectId,
        CancellationToken ct = default)
    {
        // When the project has no stored overrides, every custom limit in the returned state is
        // null.
        var overrides = await _plotBounds.TryGetOverridesAsync(projectId, ct);
        return ToState(overrides);
    }

    public async Task<DataPlotBoundsState> SetCustomAsync(
        int projectId,
        MomentType moment,
        double customMin,
        double customMax,
        CancellationToken ct = default)
    {
        var existing = await _plotBounds.TryGetOverridesAsync(projectId, ct);
        // Starts from an empty record when nothing is stored yet. Example: with stored low limits
        // 1 and 10, a call with High, 0.1 and 100 keeps low 1 and 10 and sets high to 0.1 and 100.
        // The values are stored as given, and min is not compared with max.
        var merged = (existing ?? EmptyOverrides()) with
        {
            DataPlotLowYMin = moment == MomentType.Low ? customMin : existing?.DataPlotLowYMin,
            DataPlotLowYMax = moment == MomentType.Low ? customMax : existing?.DataPlotLowYMax,
            DataPlotHighYMin = moment == MomentType.High ? customMin : existing?.DataPlotHighYMin,
            DataPlotHighYMax = moment == MomentType.High ? customMax : existing?.DataPlotHighYMax,
            UpdatedAtUtc = DateTime.UtcNow,
        };
        await _plotBounds.SetOverridesAsync(projectId, merged, ct);
        return ToState(merged);
    }

    public async Task<DataPlotBoundsState> ClearCustomAndRecalculateAsync(
        int projectId,
        MomentType moment,
        CancellationToken ct = default)
    {
        var existing = await _plotBounds.TryGetOverridesAsync(projectId, ct);
        // When nothing is stored there is nothing to clear, so no write happens and only the
        // re-read below runs.
        if (existing is not null)
        {
            var cleared = existing with
            {
                DataPlotLowYMin = moment == MomentType.Low ? null : existing.DataPlotLowYMin,
                DataPlotLowYMax = moment == MomentType.Low ? null : existing.DataPlotLowYMax,
                DataPlotHighYMin = moment == MomentType.High ? null : existing.DataPlotHighYMin,
                DataPlotHighYMax = moment == MomentType.High ? null : existing.DataPlotHighYMax,
                UpdatedAtUtc = DateTime.UtcNow,
            };
            // If removing this moment's pair leaves every bound field null, the whole stored
            // record is deleted instead of an all-null one being saved.
            if (IsEmptyOverrides(cleared))
                await _plotBounds.ClearOverridesAsync(projectId, ct);
            else
                await _plotBounds.SetOverridesAsync(projectId, cleared, ct);
        }

        // The state comes from a fresh read of the store rather than from the local cleared
        // record, so it shows what the contract actually kept.
        var refreshed = await _plotBounds.TryGetOverridesAsync(projectId, ct);
        return ToState(refreshed);
    }

    /// <summary>
    /// Calculated limits are always returned as null here; this state only carries the custom data
    /// plot Y limits.
    /// </summary>
    private static DataPlotBoundsState ToState(ProjectPlotBoundsOverrides? overrides) =>
        new(
            LowCalculatedMinAbsDbDt: null,
            LowCalculatedMaxAbsDbDt: null,
            HighCalculatedMinAbsDbDt: null,
            HighCalculatedMaxAbsDbDt: null,
            LowCustomYMin: overrides?.DataPlotLowYMin,
            LowCustomYMax: overrides?.DataPlotLowYMax,
            HighCustomYMin: overrides?.DataPlotHighYMin,
            HighCustomYMax: overrides?.DataPlotHighYMax);

    /// <summary>
    /// Checks all ten nullable bound fields, sounding and data plot alike, and ignores
    /// UpdatedAtUtc.
    /// </summary>
    private static bool IsEmptyOverrides(ProjectPlotBoundsOverrides o)
        => o.SoundingXMin is null && o.SoundingXMax is null
           && o.SoundingDbDtYMin is null && o.SoundingDbDtYMax is null
           && o.SoundingRhoaYMin is null && o.SoundingRhoaYMax is null
           && o.DataPlotLowYMin is null && o.DataPlotLowYMax is null
           && o.DataPlotHighYMin is null && o.DataPlotHighYMax is null;

    /// <summary>
    /// Passes null for every bound and the current UTC time as the update stamp, and serves as the
    /// base record in SetCustomAsync.
    /// </summary>
    private static ProjectPlotBoundsOverrides EmptyOverrides() =>
        new(null, null, null, null, null, null, null, null, null, null, DateTime.UtcNow);
}
