/*
 * Adapts the shared project plot-bounds contract to the sounding plot's own bounds and
 * axis-override types. Reads go straight to the contract, and the shared records are mapped into
 * sounding records. Writes first read the stored overrides record and then replace only its six
 * sounding axis fields, so the four data-plot fields kept in the same record survive. Clearing
 * deletes the stored record only when none of its ten axis values is left set. Otherwise it writes
 * the record back with the sounding fields nulled.
 */
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.PlotBounds;

namespace TEMImage.Features.SoundingPlot.Service;

public sealed class SoundingPlotBoundsAdapter : ISoundingPlotBoundsPort
{
    private readonly IProjectPlotBoundsContract _contract;

    public SoundingPlotBoundsAdapter(IProjectPlotBoundsContract contract) => _contract = contract;

    /// <summary>
    /// Forwards to the contract's get-or-calculate-and-store call. ToBounds then copies the ten
    /// values across in the same order.
    /// </summary>
    public async Task<SoundingPlotBounds> GetOrCalculateAsync(int projectId, CancellationToken ct)
    {
        ProjectPlotBounds b = await _contract.GetOrCalculateAndStoreAsync(projectId, ct).ConfigureAwait(false);
        return ToBounds(b);
    }

    /// <summary>
    /// Same mapping as GetOrCalculateAsync, but it goes through the contract's
    /// recalculate-and-store call instead.
    /// </summary>
    public async Task<SoundingPlotBounds> RecalculateAsync(int projectId, CancellationToken ct)
    {
        ProjectPlotBounds b = await _contract.RecalculateAndStoreAsync(projectId, ct).ConfigureAwait(false);
        return ToBounds(b);
    }

    public async Task<SoundingAxisOverrides?> TryGetOverridesAsync(int projectId, CancellationToken ct)
    {
        ProjectPlotBoundsOverrides? o = await _contract.TryGetOverridesAsync(projectId, ct).ConfigureAwait(false);
        // A project with no stored overrides gives null here, not an object with every value
        // empty.
        return o is null ? null : ToOverrides(o);
    }

    public async Task SetOverridesAsync(int projectId, SoundingAxisOverrides overrides, CancellationToken ct)
    {
        ProjectPlotBoundsOverrides? existing = await _contract.TryGetOverridesAsync(projectId, ct).ConfigureAwait(false);
        // With nothing stored yet, the four data-plot fields start as null. With an existing
        // record, the with-expression keeps its data-plot values. Every sounding field is
        // overwritten, so a null in the incoming overrides clears that stored value.
        var merged =
            existing is null
                ? new ProjectPlotBoundsOverrides(
                    overrides.SoundingXMin,
                    overrides.SoundingXMax,
                    overrides.SoundingDbDtYMin,
                    overrides.SoundingDbDtYMax,
                    overrides.SoundingRhoaYMin,
                    overrides.SoundingRhoaYMax,
                    null,
                    null,
                    null,
                    null,
                    overrides.UpdatedAtUtc)
                : existing with
                {
                    SoundingXMin = overrides.SoundingXMin,
                    SoundingXMax = overrides.SoundingXMax,
                    SoundingDbDtYMin = overrides.SoundingDbDtYMin,
                    SoundingDbDtYMax = overrides.SoundingDbDtYMax,
                    SoundingRhoaYMin = overrides.SoundingRhoaYMin,
                    SoundingRhoaYMax = overrides.SoundingRhoaYMax,
                    UpdatedAtUtc = overrides.UpdatedAtUtc,
                };

        await _contract.SetOverridesAsync(projectId, merged, ct).ConfigureAwait(false);
    }

    public async Task ClearOverridesAsync(int projectId, CancellationToken ct)
    {
        ProjectPlotBoundsOverrides? existing = await _contract.TryGetOverridesAsync(projectId, ct).ConfigureAwait(false);
        // Nothing is stored, so there is nothing to clear. No write happens and no timestamp is
        // set.
        if (existing is null)
        {
            return;
        }

        // The timestamp is taken from the clock here, because the caller passes no override
        // object.
        ProjectPlotBoundsOverrides cleared =
            existing with
            {
                SoundingXMin = null,
                SoundingXMax = null,
                SoundingDbDtYMin = null,
                SoundingDbDtYMax = null,
                SoundingRhoaYMin = null,
                SoundingRhoaYMax = null,
                UpdatedAtUtc = DateTime.UtcNow,
            };

        // For example, if DataPlotLowYMin still holds 5, the record is saved with only the
        // sounding fields nulled. If every data-plot field is also null, the contract clears the
        // whole entry instead.
        if (IsEmptyOverrides(cleared))
        {
            await _contract.ClearOverridesAsync(projectId, ct).ConfigureAwait(false);
        }
        else
        {
            await _contract.SetOverridesAsync(projectId, cleared, ct).ConfigureAwait(false);
        }
    }

    private static SoundingPlotBounds ToBounds(ProjectPlotBounds b) => new(
        b.LowMinTime,
        b.LowMaxTime,
        b.HighMinTime,
        b.HighMaxTime,
        b.LowMinAbsDbDt,
        b.LowMaxAbsDbDt,
        b.HighMinAbsDbDt,
        b.HighMaxAbsDbDt,
        b.RhoaMin,
        b.RhoaMax);

    /// <summary>
    /// The four data-plot fields have no place in the sounding type and are dropped.
    /// </summary>
    private static SoundingAxisOverrides ToOverrides(ProjectPlotBoundsOverrides o) => new(
        o.SoundingXMin,
        o.SoundingXMax,
        o.SoundingDbDtYMin,
        o.SoundingDbDtYMax,
        o.SoundingRhoaYMin,
        o.SoundingRhoaYMax,
        o.UpdatedAtUtc);

    /// <summary>
    /// True only when all ten nullable axis values lack a value. UpdatedAtUtc plays no part in the
    /// test.
    /// </summary>
    private static bool IsEmptyOverrides(ProjectPlotBoundsOverrides o) =>
        !o.SoundingXMin.HasValue &&
        !o.SoundingXMax.HasValue &&
        !o.SoundingDbDtYMin.HasValue &&
        !o.SoundingDbDtYMax.HasValue &&
        !o.SoundingRhoaYMin.HasValue &&
        !o.SoundingRhoaYMax.HasValue &&
        !o.DataPlotLowYMin.HasValue &&
        !o.DataPlotLowYMax.HasValue &&
        !o.DataPlotHighYMin.HasValue &&
        !o.DataPlotHighYMax.HasValue;
}
