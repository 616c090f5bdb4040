/*
 * Answers line-tool questions about a project from its first protocol row and its project row:
 * whether the instrument supports automatic line division, a nominal lag distance, and the
 * project's EPSG code. Every method returns false or null when the database is disconnected or the
 * row is missing.
 */
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

public sealed class LineToolCapabilityRepository : ILineToolCapabilityRepository
{
    private readonly IDatabaseService _db;

    public LineToolCapabilityRepository(IDatabaseService db) => _db = db;

    public async Task<bool> SupportsAutoDivisionAsync(long projectId, CancellationToken ct = default)
    {
        if (!_db.IsConnected) return false;
        var protocol = await _db.Query<ProtocolTable>()
            .FirstOrDefaultAsync(p => p.ProjectId == projectId, ct);
        return protocol != null
            && Shared.Types.InstrumentTypeExtensions.SupportsAutoLineDivision(protocol.InstrumentType);
    }

    public async Task<double?> GetNominalLagDistanceAsync(long projectId, CancellationToken ct = default)
    {
        if (!_db.IsConnected) return null;
        var protocol = await _db.Query<ProtocolTable>()
            .FirstOrDefaultAsync(p => p.ProjectId == projectId, ct);
        if (protocol == null || !protocol.InstrumentType.SupportsAutoLineDivision()) return null;

        var tx = protocol.TxCoilPosition;
        var rx = protocol.RxCoilPosition;
        // Both coil position arrays need at least one element, because only index 0 is used.
        if (tx == null || tx.Length <= 0 || rx == null || rx.Length <= 0) return null;

        var gps = protocol.Gps0Position;
        // Without a GPS position the reference is 0: tx[0] = -10 and rx[0] = -2 give a midpoint of
        // -6 and a lag of 6.
        var lag = Math.Abs((gps is { Length: > 0 } ? gps[0] : 0.0) - ((tx[0] + rx[0]) / 2.0));
        // A lag of 0.5 or less is reported as null, the same as missing data.
        return lag > 0.5 ? lag : null;
    }

    public async Task<int?> GetProjectEpsgAsync(long projectId, CancellationToken ct = default)
    {
        if (!_db.IsConnected) return null;
        var project = await _db.Query<ProjectsTable>()
            .FirstOrDefaultAsync(p => p.ProjectId == projectId, ct);
        return project?.EPSG;
    }
}
