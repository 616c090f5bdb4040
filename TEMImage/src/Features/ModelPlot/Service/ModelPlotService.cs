/*
 * Loads a project's station rows from the database and reduces them to one station-index mapping
 * per station number, sorted by that number.
 */
using TEMImage.Shared.Contracts.ModelPlot;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.ModelPlot.Service;

public sealed partial class ModelPlotService(IDatabaseService db) : IStationIndexLookupContract
{
    /// <summary>One mapping per station of the project, in station-number order.</summary>
    public async Task<IReadOnlyList<StationIndexMappingDto>> GetStationIndexMapAsync(int projectUid, CancellationToken ct = default)
    {
        // Only the project filter runs in the query; the grouping below works on the loaded list.
        var stations = await db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectUid)
            .ToListAsync(ct);
        // If rows share a station number, only the first row's ids are used and a null LineId
        // becomes 0.
        return stations
            .GroupBy(s => s.StationNumber)
            .OrderBy(g => g.Key)
            .Select(g => new StationIndexMappingDto(g.Key, (int)g.First().StationId, (int)(g.First().LineId ?? 0)))
            .ToList();
    }
}
