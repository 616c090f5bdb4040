/*
 * Reads and updates single-sounding data for one project through IDatabaseService: project name
 * and EPSG, line numbers, inversion runs, station lists, station GPS and file names, and 1D
 * inversion models. Most reads load the matching rows and then do the distinct, sort and group
 * steps in memory. Station lists come either from a line's configured membership or from stack
 * rows, and section stations are taken from rows stored under line number -1. Model lookup and
 * position updates pick out models that share a line and station number by checking their
 * UsedStations against the station ids of a given file. Position changes to stack rows and models
 * are written inside one transaction.
 */
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using TEMImage.Features.SingleSounding.Domain.Entities;
using TEMImage.Features.SingleSounding.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.SingleSounding.Data.Repositories
{
    /// <summary>
    /// Holds only the database service and an optional logger, so every call runs on its own and no
    /// call order is required.
    /// </summary>
    internal sealed class SingleSoundingRepository : ISingleSoundingRepository
    {
        private readonly IDatabaseService _db;
        /// <summary>
        /// May be null; the warning in UpdateStationPositionAsync is then dropped without any
        /// output.
        /// </summary>
        private readonly ILogger<SingleSoundingRepository>? _logger;

        public SingleSoundingRepository(IDatabaseService db, ILogger<SingleSoundingRepository>? logger = null)
        {
            _db = db;
            _logger = logger;
        }

        public async Task<string?> GetProjectNameAsync(int projectId, CancellationToken ct = default)
        {
            var project = await _db.Query<ProjectsTable>()
                .Where(p => p.ProjectId == projectId)
                .FirstOrDefaultAsync(ct);
            // Null when no project row matches the id.
            return project?.Name;
        }

        public async Task<IReadOnlyList<int>> GetLineNumbersAsync(int projectId, CancellationToken ct = default)
        {
            var lines = await _db.Query<LineTable>()
                .Where(l => l.ProjectId == projectId)
                .ToListAsync(ct);
            // All line rows are loaded, then deduplicated and sorted in memory; rows with line
            // numbers 3, 1, 3 give [1, 3].
            return lines.Select(l => l.LineNumber).Distinct().OrderBy(n => n).ToList();
        }

        public async Task<IReadOnlyList<InversionRunItem>> GetInversionRunsAsync(int projectId, CancellationToken ct = default)
        {
            var runs = await _db.Query<InversionRunTable>()
                .Where(r => r.ProjectId == projectId)
                .Select(r => new
                {
                    InversionRunId = r.InversionRunId,
                    InversionRunName = r.InversionRunName,
                    SortOrder = r.SortOrder,
                    InversionRunCreateAt = r.InversionRunCreateAt
                })
                .ToListAsync(ct);

            // Sorting happens after the query, by SortOrder first, with creation time breaking
            // ties between equal SortOrder values.
            return runs.OrderBy(r => r.SortOrder).ThenBy(r => r.InversionRunCreateAt)
                       .Select(r => new InversionRunItem(r.InversionRunId, r.InversionRunName))
                       .ToList();
        }

        public async Task<IReadOnlyList<StationItem>> GetStationsAsync(int projectId, int lineNumber, CancellationToken ct = default)
        {
            // LINE selection = the line's stations IN LINE ORDER, filtered to those with a
            // station sounding (stack). Membership + order come from the mapper LineStationTable;
            // the sounding label is the mapper's DisplayStationNumber, falling back to the stack
            // station number. Falls back to the stack ordering when the line has no ConfigLine.
            var line = await _db.Query<LineTable>()
                .Where(l => l.ProjectId == projectId && l.LineNumber == lineNumber)
                .FirstOrDefaultAsync(ct);
            // Stays null on the stack-ordering path; the grouping step below checks it to decide
            // whether to sort by label.
            List<LineStationTable>? membership = null;
            Dictionary<long, int>? displayStationNumbers = null;
            List<StationStackTable> rows;
            // This path is taken only when the line row exists and has a ConfigLineId; a missing
            // line or a null id falls through to the else branch.
            if (line?.ConfigLineId is long configLineId)
            {
                membership = await _db.Query<LineStationTable>()
                    .Where(m => m.ConfigLineId == configLineId)
                    .ToListAsync(ct);
                var stationIds = membership.Select(m => m.StationId).ToList();
                // An empty membership skips the stack query and leaves rows empty, so the method
                // returns an empty list.
                rows = stationIds.Count == 0
                    ? new List<StationStackTable>()
                    : await _db.Query<StationStackTable>().Where(s => s.ProjectId == projectId && stationIds.Contains(s.StationId))
                        .ToListAsync(ct);
                // Keyed by StationId, so ToDictionary throws if two stack rows share a StationId.
                var stackById = rows.ToDictionary(s => s.StationId);
                // Only stations that have both a display number and a stack row get an entry;
                // SoundingLabel uses the stack StationNumber for everything else.
                displayStationNumbers = membership
                    .Where(m => m.DisplayStationNumber.HasValue && stackById.ContainsKey(m.StationId))
                    .ToDictionary(m => m.StationId, m => m.DisplayStationNumber!.Value);
                // Rebuilds rows in line order, with StationId breaking OrderIndex ties, and drops
                // members that have no stack row; OrderIndex values 2, 1, 3, where index 3 has no
                // stack row, give two rows in the order 1, 2.
                rows = membership.OrderBy(m => m.OrderIndex).ThenBy(m => m.StationId)
                    .Where(m => stackById.ContainsKey(m.StationId)).Select(m => stackById[m.StationId]).ToList();
            }
            else
            {
                // Without a ConfigLine, stations are matched by the stack's own line number, and
                // their order is set only by the label sort below.
                rows = await _db.Query<StationStackTable>().Where(s => s.ProjectId == projectId && s.LineNumber == lineNumber)
                    .ToListAsync(ct);
            }

            int SoundingLabel(StationStackTable s) =>
                displayStationNumbers != null && displayStationNumbers.TryGetValue(s.StationId, out var sound)
                    ? sound
                    : s.StationNumber;

            // Rows sharing a label collapse into one item that carries all their station ids.
            // With a ConfigLine, items keep the line order built above; otherwise they come out in
            // ascending label order.
            var groups = rows.GroupBy(SoundingLabel);
            // GroupBy keeps groups in order of first appearance, which is how the ConfigLine path
            // keeps line order; labels 5, 3, 5 give group 5 with two ids, then group 3.
            if (membership == null) groups = groups.OrderBy(g => g.Key);
            return groups
                .Select(g => new StationItem(g.Key, g.Select(s => s.StationId).ToList(), null))
                .ToList();
        }

        public async Task<IReadOnlyList<StationItem>> GetStationsInSectionAsync(
            int projectId, double fromProfile, double toProfile, CancellationToken ct = default)
        {
            // Towed section = GlobalLine stations whose GlobalProfileCoordinate falls in [from, to).
            var rows = await _db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId && s.LineNumber == -1 &&
                            s.GlobalProfileCoordinate >= fromProfile && s.GlobalProfileCoordinate < toProfile)
                .ToListAsync(ct);

            // Grouping by file and station number keeps the same station number from two files as
            // separate items. Groups are sorted by their smallest coordinate, and because the
            // range is half-open a station lying exactly at toProfile is left out.
            return rows.GroupBy(s => (s.FileId, s.StationNumber))
                .OrderBy(g => g.Min(s => s.GlobalProfileCoordinate))
                .Select(g => new StationItem(g.Key.StationNumber, g.Select(s => s.StationId).ToList(), g.Key.FileId))
                .ToList();
        }

        public async Task<int> GetTowedFileCountAsync(int projectId, CancellationToken ct = default)
        {
            // Full rows are loaded and only their distinct FileIds are counted; the result is 0
            // when the project has no rows under line -1.
            var fileIds = await _db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId && s.LineNumber == -1)
                .ToListAsync(ct);
            return fileIds.Select(s => s.FileId).Distinct().Count();
        }

        public async Task<StationGps?> GetStationGpsAsync(long stationId, CancellationToken ct = default)
        {
            // Null when no stack row has this station id.
            return await _db.Query<StationStackTable>()
                .Where(s => s.StationId == stationId)
                .Select(s => new StationGps(s.Elevation, s.UtmX, s.UtmY))
                .FirstOrDefaultAsync(ct);
        }

        public async Task<string?> GetStationFileNameAsync(long stationId, CancellationToken ct = default)
        {
            var fileId = await _db.Query<StationStackTable>()
                .Where(s => s.StationId == stationId)
                .Select(s => s.FileId)
                .FirstOrDefaultAsync(ct);
            // A file id of 0 returns null without querying the file table.
            if (fileId is 0) return null;
            return await _db.Query<STBFileTable>()
                .Where(f => f.FileId == fileId)
                .Select(f => f.FileName)
                .FirstOrDefaultAsync(ct);
        }

        public async Task<IReadOnlyList<int>> GetModelLinesForInversionAsync(int projectId, long inversionRunId, CancellationToken ct = default)
        {
            var rows = await _db.Query<StationModelTable>()
                .Where(m => m.ProjectId == projectId && m.InversionId == inversionRunId)
                .ToListAsync(ct);
            // Deduplicated and sorted ascending in memory.
            return rows.Select(m => m.LineNumber).Distinct().OrderBy(n => n).ToList();
        }

        public async Task<IReadOnlyList<int>> GetModelStationNumbersAsync(long inversionRunId, int lineNumber, CancellationToken ct = default)
        {
            var rows = await _db.Query<StationModelTable>()
                .Where(m => m.InversionId == inversionRunId && m.LineNumber == lineNumber)
                .ToListAsync(ct);
            // Deduplicated but not sorted, so the order follows the rows as the query returns
            // them.
            return rows.Select(m => m.StationNumber).Distinct().ToList();
        }

        public async Task<Model1d?> GetStationModelAsync(long inversionRunId, int lineNumber, int stationNumber, long? fileId = null, CancellationToken ct = default)
        {
            var rows = await _db.Query<StationModelTable>()
                .Where(m => m.InversionId == inversionRunId && m.LineNumber == lineNumber && m.StationNumber == stationNumber)
                .ToListAsync(ct);
            // With a file id and several matches, only models built from that file's stations are
            // kept. A model is returned only when exactly one row remains; none or several give null.
            if (fileId.HasValue && rows.Count > 1)
            {
                // Copied into a non-nullable local so the query expression compares against a
                // plain long.
                long file = fileId.Value;
                var fileStationIds = (await _db.Query<StationStackTable>()
                        .Where(s => s.FileId == file && s.StationNumber == stationNumber)
                        .ToListAsync(ct))
                    .Select(s => s.StationId).ToHashSet();
                // Keeps models whose UsedStations share at least one id with the file's stations;
                // models with null UsedStations are dropped here.
                rows = rows.Where(r => r.UsedStations is { } used && used.Any(fileStationIds.Contains)).ToList();
            }
            // Three rows of which one matches the file give that model; two rows with no file id,
            // or no rows at all, give null.
            var m = rows.Count == 1 ? rows[0] : null;
            return m == null ? null : new Model1d(m.Resistivities, m.Thicknesses, m.Depths, m.DOI);
        }

        public async Task<int> GetProjectEpsgAsync(int projectId, CancellationToken ct = default)
        {
            var p = await _db.Query<ProjectsTable>().Where(x => x.ProjectId == projectId).FirstOrDefaultAsync(ct);
            // 0 when the project is missing or its EPSG is null.
            return p?.EPSG ?? 0;
        }

        public async Task<IReadOnlyList<long>> GetInversionIdsForModelStationsAsync(
            int projectId, IReadOnlyCollection<(int LineNumber, int StationNumber)> stations, CancellationToken ct = default)
        {
            // An empty request returns at once without querying.
            if (stations.Count == 0) return Array.Empty<long>();
            // Match (LineNumber, StationNumber) PAIRS, not the cartesian product of lines and stations.
            var keys = stations.ToHashSet();
            var rows = await _db.Query<StationModelTable>()
                .Where(m => m.ProjectId == projectId)
                .ToListAsync(ct);
            return rows
                .Where(m => keys.Contains((m.LineNumber, m.StationNumber)))
                .Select(m => m.InversionId)
                .Distinct()
                .ToList();
        }

        public async Task UpdateStationPositionAsync(int projectId, int lineNumber, int stationNumber, double latitude, double longitude, double utmX, double utmY, double elevation, long? fileId = null, CancellationToken ct = default)
        {
            // Station-centric sounding position alignment. The inversion model's UtmX/UtmY/
            // Elevation must equal the station's, including after a station drag.
            long stackFile = fileId.GetValueOrDefault();
            // With a file id, stack rows are chosen by file and station number whatever their
            // line; without one, by line and station number. Models are always matched by line and
            // station number.
            Expression<Func<StationStackTable, bool>> stackPredicate = fileId.HasValue
                ? s => s.ProjectId == projectId && s.FileId == stackFile && s.StationNumber == stationNumber
                : s => s.ProjectId == projectId && s.LineNumber == lineNumber && s.StationNumber == stationNumber;
            Expression<Func<StationModelTable, bool>> modelPredicate =
                m => m.ProjectId == projectId && m.LineNumber == lineNumber && m.StationNumber == stationNumber;

            // Both the stack and the model writes run in this transaction, so they commit or fail
            // together.
            await _db.InTransactionAsync("SingleSounding.UpdateStationPosition", async db =>
            {
                // Updates every stack row the predicate matches; Elevation is cast to double? to
                // match the column type.
                await db.UpdateAsync<StationStackTable>(stackPredicate, new
                {
                    Latitude = latitude, Longitude = longitude, UtmX = utmX, UtmY = utmY, Elevation = (double?)elevation
                }, ct);

                if (fileId.HasValue)
                {
                    // Re-reads the rows with the same predicate after the update to get the
                    // StationIds that were edited.
                    var editedStations = await db.Query<StationStackTable>().Where(stackPredicate).ToListAsync(ct);
                    // Identify by SET: a model belongs to the edited file when it was built from
                    // any of the edited stations.
                    var editedStationIds = editedStations.Select(stack => stack.StationId).ToHashSet();
                    var modelCandidates = await db.Query<StationModelTable>().Where(modelPredicate).ToListAsync(ct);
                    var builtFromEdited = modelCandidates
                        .Where(candidate => candidate.UsedStations is { } used &&
                                            used.Any(editedStationIds.Contains)).ToList();
                    foreach (var model in builtFromEdited)
                    {
                        var modelId = model.ModelId;
                        await db.UpdateAsync<StationModelTable>(
                            m => m.ModelId == modelId,
                            new { UtmX = utmX, UtmY = utmY, Elevation = (double?)elevation }, ct);
                    }

                    // Both lists hold the same objects, so Except leaves the candidates with no
                    // traced link, including those whose UsedStations is null.
                    var untraced = modelCandidates.Except(builtFromEdited).ToList();
                    if (untraced.Count > 0)
                    {
                        // Still-unidentified models: refusing the line-wide fan-out is what keeps a
                        // genuinely different tow from being destroyed, but forge on only in the
                        // unambiguous single-tow case, and say when we could not.
                        var towedFiles = await db.Query<StationStackTable>()
                            .Where(s => s.ProjectId == projectId && s.LineNumber == lineNumber)
                            .Select(s => s.FileId).ToListAsync(ct);
                        // Zero or one distinct file on this line means the untraced models can
                        // only belong to that tow; two or more leave them unchanged and log a
                        // warning.
                        if (towedFiles.Distinct().Count() <= 1)
                        {
                            foreach (var model in untraced)
                            {
                                var modelId = model.ModelId;
                                await db.UpdateAsync<StationModelTable>(
                                    m => m.ModelId == modelId,
                                    new { UtmX = utmX, UtmY = utmY, Elevation = (double?)elevation }, ct);
                            }
                        }
                        else
                        {
                            _logger?.LogWarning(
                                "Skipped moving {Count} model(s) for project {ProjectId} line {LineNumber} station {StationNumber}: could not confirm they were built from file {FileId} among {TowedFileCount} towed files. If this file was reprocessed since its inversion ran, re-run the inversion to refresh them.",
                                untraced.Count, projectId, lineNumber, stationNumber, fileId, towedFiles.Distinct().Count());
                        }
                    }
                }
                else
                {
                    // Without a file id, every model at this line and station number gets the new
                    // position in a single update.
                    await db.UpdateAsync<StationModelTable>(modelPredicate,
                        new { UtmX = utmX, UtmY = utmY, Elevation = (double?)elevation }, ct);
                }
            }, ct);
        }
    }
}
