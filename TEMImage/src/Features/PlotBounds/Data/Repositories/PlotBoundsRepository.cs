/*
 * Persists per-project plot bounds and user overrides in the database through the shared database
 * service. It also reads the inputs used to compute bounds: gate times from the newest protocol
 * and flattened dB/dt samples from stacked stations. Every method first checks the connection.
 * When disconnected, reads return null or an empty list and writes do nothing, so a null result
 * can mean either "nothing stored" or "not connected". Domain records map to and from table rows
 * through private static helpers. The project id is supplied separately and is not part of the
 * domain records.
 */
using TEMImage.Features.PlotBounds.Domain.Entities;
using TEMImage.Features.PlotBounds.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.PlotBounds.Data.Repositories;

/// <summary>
/// SQLite-backed repository for the ProjectPlotBounds cache plus the SQL inputs the
/// CalculationUseCase needs (latest protocol gates and stacked-station sample values).
/// </summary>
internal sealed class PlotBoundsRepository : IPlotBoundsRepository
{
    /// <summary>
    /// Label passed with every write transaction this repository opens.
    /// </summary>
    private const string TransactionSource = "ProjectPlotBoundsService";
    private readonly IDatabaseService _db;

    public PlotBoundsRepository(IDatabaseService db) => _db = db;

    public bool IsConnected => _db.IsConnected;

    public async Task<ProjectPlotBoundsDomain?> TryGetStoredBoundsAsync(int projectId,
        CancellationToken ct = default)
    {
        if (!_db.IsConnected)
            return null;

        // Only the first matching row is used, so any further rows for the same project are
        // ignored.
        var row = await _db.Query<ProjectPlotBoundsTable>()
            .Where(r => r.ProjectId == projectId)
            .FirstOrDefaultAsync(ct);

        return row is null ? null : FromRow(row);
    }

    public async Task UpsertStoredBoundsAsync(int projectId, ProjectPlotBoundsDomain bounds,
        CancellationToken ct = default)
    {
        if (!_db.IsConnected)
            return;

        var row = ToRow(projectId, bounds);

        // Insert-or-replace overwrites a row that has a matching key rather than adding a second
        // one.
        await _db.InTransactionAsync(TransactionSource, async db =>
        {
            await db.InsertOrReplaceAsync(row, ct);
        }, default);
    }

    public async Task<ProtocolGateTimesDomain?> TryGetLatestProtocolGateTimesAsync(
        int projectId, CancellationToken ct = default)
    {
        if (!_db.IsConnected)
            return null;

        // The newest import wins. For example, with protocols imported on two days, the later one
        // supplies the gate times.
        var protocol = await _db.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .OrderByDescending(p => p.ImportedAt)
            .FirstOrDefaultAsync(ct);

        if (protocol is null)
            return null;

        // The four arrays are passed through as stored, and their lengths are not checked against
        // one another.
        return new ProtocolGateTimesDomain(
            protocol.LowMomentGateOpenTimes,
            protocol.LowMomentGateCloseTimes,
            protocol.HighMomentGateOpenTimes,
            protocol.HighMomentGateCloseTimes);
    }

    public async Task<IReadOnlyList<StationSampleDomain>> GetStationSamplesAsync(
        int projectId, CancellationToken ct = default)
    {
        if (!_db.IsConnected)
            return Array.Empty<StationSampleDomain>();

        // Every station row for the project is loaded into memory before it is flattened.
        var stations = await _db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId)
            .ToListAsync(ct);

        // The capacity is only an initial size. The list grows past 1024 as needed.
        var result = new List<StationSampleDomain>(capacity: 1024);
        for (var s = 0; s < stations.Count; s++)
        {
            // The loop runs over an in-memory list, so cancellation is observed here once per
            // station.
            ct.ThrowIfCancellationRequested();
            var station = stations[s];
            // Stations with null or empty dBdt add no samples.
            if (station.dBdt is null || station.dBdt.Count == 0)
                continue;

            // Each dBdt value becomes one sample tagged with its station's moment. For example,
            // stations holding 10, 0 and 5 values yield 15 samples.
            for (var i = 0; i < station.dBdt.Count; i++)
                result.Add(new StationSampleDomain(station.TransmitterMoment, station.dBdt[i]));
        }

        return result;
    }

    public async Task<ProjectPlotBoundsOverridesDomain?> TryGetOverridesAsync(int projectId,
        CancellationToken ct = default)
    {
        if (!_db.IsConnected)
            return null;

        var row = await _db.Query<ProjectPlotBoundsOverridesTable>()
            .Where(r => r.ProjectId == projectId)
            .FirstOrDefaultAsync(ct);

        return row is null ? null : FromRow(row);
    }

    public async Task UpsertOverridesAsync(int projectId, ProjectPlotBoundsOverridesDomain overrides,
        CancellationToken ct = default)
    {
        if (!_db.IsConnected)
            return;

        var row = ToRow(projectId, overrides);

        await _db.InTransactionAsync(TransactionSource, async db =>
        {
            await db.InsertOrReplaceAsync(row, ct);
        }, default);
    }

    /// <summary>
    /// Deletes every override row for the project. TryGetOverridesAsync returns null afterwards.
    /// </summary>
    public async Task ClearOverridesAsync(int projectId, CancellationToken ct = default)
    {
        if (!_db.IsConnected)
            return;

        await _db.InTransactionAsync(TransactionSource, async db =>
        {
            await db.DeleteAsync<ProjectPlotBoundsOverridesTable>(r => r.ProjectId == projectId, ct);
        }, default);
    }

    // ── Mapping ───────────────────────────────────────────────────────────────

    private static ProjectPlotBoundsDomain FromRow(ProjectPlotBoundsTable row)
        => new(
            LowMinTime: row.LowMinTime,
            LowMaxTime: row.LowMaxTime,
            HighMinTime: row.HighMinTime,
            HighMaxTime: row.HighMaxTime,
            LowMinAbsDbDt: row.LowMinAbsDbDt,
            LowMaxAbsDbDt: row.LowMaxAbsDbDt,
            HighMinAbsDbDt: row.HighMinAbsDbDt,
            HighMaxAbsDbDt: row.HighMaxAbsDbDt,
            RhoaMin: row.RhoaMin,
            RhoaMax: row.RhoaMax,
            CalculatedAtUtc: row.CalculatedAtUtc,
            VoltageMin: row.VoltageMin,
            VoltageMax: row.VoltageMax,
            TimeMin: row.TimeMin,
            TimeMax: row.TimeMax);

    /// <summary>
    /// ProjectId comes from the argument. All other columns copy the domain record field for field.
    /// </summary>
    private static ProjectPlotBoundsTable ToRow(int projectId, ProjectPlotBoundsDomain bounds)
        => new()
        {
            ProjectId = projectId,
            LowMinTime = bounds.LowMinTime,
            LowMaxTime = bounds.LowMaxTime,
            HighMinTime = bounds.HighMinTime,
            HighMaxTime = bounds.HighMaxTime,
            LowMinAbsDbDt = bounds.LowMinAbsDbDt,
            LowMaxAbsDbDt = bounds.LowMaxAbsDbDt,
            HighMinAbsDbDt = bounds.HighMinAbsDbDt,
            HighMaxAbsDbDt = bounds.HighMaxAbsDbDt,
            VoltageMin = bounds.VoltageMin,
            VoltageMax = bounds.VoltageMax,
            TimeMin = bounds.TimeMin,
            TimeMax = bounds.TimeMax,
            RhoaMin = bounds.RhoaMin,
            RhoaMax = bounds.RhoaMax,
            CalculatedAtUtc = bounds.CalculatedAtUtc
        };

    /// <summary>
    /// Maps override columns one-to-one into the domain record, including the update timestamp.
    /// </summary>
    private static ProjectPlotBoundsOverridesDomain FromRow(ProjectPlotBoundsOverridesTable row)
        => new(
            SoundingXMin: row.SoundingXMin,
            SoundingXMax: row.SoundingXMax,
            SoundingDbDtYMin: row.SoundingDbDtYMin,
            SoundingDbDtYMax: row.SoundingDbDtYMax,
            SoundingRhoaYMin: row.SoundingRhoaYMin,
            SoundingRhoaYMax: row.SoundingRhoaYMax,
            DataPlotLowYMin: row.DataPlotLowYMin,
            DataPlotLowYMax: row.DataPlotLowYMax,
            DataPlotHighYMin: row.DataPlotHighYMin,
            DataPlotHighYMax: row.DataPlotHighYMax,
            UpdatedAtUtc: row.UpdatedAtUtc);

    /// <summary>
    /// Like the bounds mapping, the project id is taken from the argument and not from the record.
    /// </summary>
    private static ProjectPlotBoundsOverridesTable ToRow(
        int projectId, ProjectPlotBoundsOverridesDomain overrides)
        => new()
        {
            ProjectId = projectId,
            SoundingXMin = overrides.SoundingXMin,
            SoundingXMax = overrides.SoundingXMax,
            SoundingDbDtYMin = overrides.SoundingDbDtYMin,
            SoundingDbDtYMax = overrides.SoundingDbDtYMax,
            SoundingRhoaYMin = overrides.SoundingRhoaYMin,
            SoundingRhoaYMax = overrides.SoundingRhoaYMax,
            DataPlotLowYMin = overrides.DataPlotLowYMin,
            DataPlotLowYMax = overrides.DataPlotLowYMax,
            DataPlotHighYMin = overrides.DataPlotHighYMin,
            DataPlotHighYMax = overrides.DataPlotHighYMax,
            UpdatedAtUtc = overrides.UpdatedAtUtc
        };
}
