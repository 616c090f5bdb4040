/*
 * Reads the project's station model coordinates, hands them with the shots to
 * NearestShotLineAssignment.Assign, and writes the returned line fields back to StationModelTable
 * in one batch update keyed by ModelId.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

public sealed partial class LineConfigActivationRepository : ILineConfigActivationRepository
{
    /// <summary>
    /// Assigns every station model of the project to the nearest of the given shots and stores line id, line number and profile coordinate.
    /// </summary>
    private static async Task AssignStationModelsToShotsAsync(long projectId, IReadOnlyList<NearestShotLineAssignment.Shot> shots, IDatabaseService db, CancellationToken ct)
    {
        // With no shots the method returns before any query or write, so stored line values stay
        // unchanged.
        if (shots.Count == 0)
            return;

        // Only the id and UTM coordinates are loaded, since the assignment needs nothing else.
        var models = await db.Query<StationModelTable>()
            .Where(m => m.ProjectId == projectId)
            .Select(m => new { m.ModelId, m.UtmX, m.UtmY })
            .ToListAsync(ct);

        // Each array holds the key first, then values in the same order as the column list below.
        var recordValues = NearestShotLineAssignment.Assign(
                models.Select(m => new AssignableRow(m.ModelId, default, m.UtmX, m.UtmY)).ToList(),
                shots)
            .Select(a => new object[] { a.RowId, a.LineId, a.LineNumber, a.LineProfileCoordinate });

        // Reordering this column list without changing the array above would write values into the
        // wrong columns.
        await db.UpdateManyByKeyAsync<StationModelTable>("ModelId", ["LineId", "LineNumber", "LineProfileCoordinate"], recordValues, ct);
    }
}
