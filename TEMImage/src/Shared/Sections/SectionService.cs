/*
 * Builds the plot sections a project can be browsed by: one per line when the project has lines,
 * otherwise fixed-length bins over the raw data's global profile coordinate range. Line sections
 * carry lateral bounds snapped outward from raw and station coordinates. Distance bins come from
 * SectionBinning. Either kind can carry station counts, and those counts can be limited to
 * stations with a usable gate through a direct SQLite query. A completed inversion's first section
 * is found from its lowest-numbered line or, failing that, from the bin holding its lowest model
 * coordinate.
 */
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Contracts.BarWidth;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Json;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.Sections;

/// <summary>
/// Implementation of <see cref="ISectionService"/>. Navigates by line, by
/// distance, or over a completed inversion's model — all the project
/// selectors, the raw-extent fallback, and line-snapped lateral bounds
/// behind one interface.
/// </summary>
public sealed class SectionService : ISectionService
{
    /// <summary>
    /// Source of every table query and of the raw SQLite command used for station rows.
    /// </summary>
    private readonly IDatabaseService _db;
    /// <summary>
    /// Supplies the default section length whenever a caller passes no distance and when rebinning
    /// for an inversion.
    /// </summary>
    private readonly ISettingReader<PlotSectioningSettings> _settings;
    /// <summary>
    /// Supplies the bar width that widens the line bounds; a null width counts as zero.
    /// </summary>
    private readonly IBarWidthContract _barWidth;

    public SectionService(
        IDatabaseService db,
        ISettingReader<PlotSectioningSettings> settings,
        IBarWidthContract barWidth)
    {
        _db = db;
        _settings = settings;
        _barWidth = barWidth;
    }

    public async Task<bool> ProjectHasLinesAsync(long projectId, CancellationToken ct = default)
    {
        // True as soon as one line row exists for the project.
        return await _db.Query<LineTable>()
            .CountAsync(l => l.ProjectId == projectId, ct) > 0;
    }

    public async Task<IReadOnlyList<PlotSection>> GetProjectSectionsAsync(
        long projectId,
        SectionNavigationMode mode = SectionNavigationMode.Line,
        double? distanceMeters = null,
        bool includeCounts = false,
        bool countInvertibleOnly = false,
        CancellationToken ct = default)
    {
        // Line mode, and any mode other than Distance, tries lines first; a project without lines
        // drops through to the distance bins below.
        if (mode != SectionNavigationMode.Distance)
        {
            List<LineTable> lines = await _db.Query<LineTable>()
                .Where(l => l.ProjectId == projectId)
                .OrderBy(l => l.LineNumber)
                .ToListAsync(ct);

            if (lines.Count > 0)
            {
                // A line with no finite coordinates is absent from this map, so TryGetValue leaves
                // b at (0, 0) and the section gets those bounds.
                Dictionary<long, (double Min, double Max)> boundsByLine =
                    await ComputeLineBoundsAsync(projectId, ct);

                // The indexer below cannot miss, because the count map is keyed by the same list
                // of lines.
                Dictionary<long, int>? countsByLine = includeCounts
                    ? await CountStationsPerLineAsync(
                        projectId, lines, countInvertibleOnly, ct)
                    : null;

                return lines.Select(l =>
                {
                    boundsByLine.TryGetValue(l.LineId, out (double Min, double Max) b);
                    return new PlotSection(
                        l.LineNumber,
                        l.LineId,
                        countsByLine?[l.LineId],
                        l.Origin == LineOrigin.Manual,
                        b.Min,
                        b.Max,
                        l.ConfigLineId);
                }).ToList();
            }
        }

        // An explicit distance wins over the setting.
        double sectionLength = distanceMeters
            ?? _settings.Value.SectionLengthMeters;

        IReadOnlyList<PlotSection>? sections = await BinRawExtentAsync(
            projectId, sectionLength);
        // No raw coordinates: an unknown project gives an empty list, while a known project
        // without data is reported by exception.
        if (sections is null)
        {
            ProjectsTable? project = await _db.Query<ProjectsTable>()
                .FirstOrDefaultAsync(p => p.ProjectId == projectId, ct);
            if (project is null)
            {
                return Array.Empty<PlotSection>();
            }

            throw new ProjectHasNoDataException(project.Name);
        }

        if (!includeCounts)
        {
            return sections;
        }

        // Counts come back in section order, so the index pairs each count with its bin.
        int[] countsBySection = await CountStationsPerSectionAsync(
            projectId, sections, countInvertibleOnly, ct);

        return sections.Select((s, index) => new PlotSection(
            s.From, s.To, countsBySection[index])).ToList();
    }

    /// <summary>
    /// Convenience overload that always rebins the raw extent rather than reusing a grid.
    /// </summary>
    public Task<PlotSection?> GetFirstInversionSectionAsync(
        long projectId, long inversionRunId, CancellationToken ct = default)
        => GetFirstInversionSectionAsync(projectId, inversionRunId, null, ct);

    public async Task<PlotSection?> GetFirstInversionSectionAsync(
        long projectId,
        long inversionRunId,
        IReadOnlyList<PlotSection>? grid,
        CancellationToken ct = default)
    {
        // Deferred query shared by the line lookup and the MinAsync fallback below; neither runs
        // until awaited.
        IQueryable<StationModelTable> inversion = _db.Query<StationModelTable>()
            .Where(m => m.ProjectId == projectId)
            .Where(m => m.InversionId == inversionRunId);

        // Models tied to a line win: the lowest line number among them becomes the section.
        var entry = await inversion
            .Where(m => m.LineId != null)
            .OrderBy(m => m.LineNumber)
            .Select(m => new { m.LineNumber, m.LineId })
            .FirstOrDefaultAsync(ct);

        if (entry is not null)
        {
            Dictionary<long, (double Min, double Max)> boundsByLine =
                await ComputeLineBoundsAsync(projectId, ct);

            (double Min, double Max) bounds =
                entry.LineId is { } lineId
                && boundsByLine.TryGetValue(lineId, out (double Min, double Max) b)
                    ? b
                    : default;

            long? configLineId = null;
            // The line table is read again only to carry the configured line id into the section.
            if (entry.LineId is { } materialisedId)
            {
                LineTable? line = await _db.Query<LineTable>()
                    .FirstOrDefaultAsync(l =>
                        l.ProjectId == projectId && l.LineId == materialisedId, ct);
                configLineId = line?.ConfigLineId;
            }

            return new PlotSection(
                entry.LineNumber, entry.LineId, null, false,
                bounds.Min, bounds.Max, configLineId);
        }

        // Null here means the run has no models for this project, so there is no section to show.
        double? lowestModel = await inversion.MinAsync(
            m => m.GlobalProfileCoordinate, ct);
        if (lowestModel is null)
        {
            return null;
        }

        double sectionLength = _settings.Value.SectionLengthMeters;

        // A caller's grid is reused only when it is non-empty and made entirely of distance
        // sections; otherwise the raw extent is binned again.
        if (grid is null or { Count: 0 } || grid.Any(section => !section.IsSection))
        {
            grid = await BinRawExtentAsync(projectId, sectionLength);
        }

        // Match is half-open, From inclusive and To exclusive. grid can still be null when the
        // project has no raw data.
        PlotSection? section = grid?.FirstOrDefault(
            section => section.From <= lowestModel.Value
                       && lowestModel.Value < section.To);

        // When no bin holds the lowest model, SectionBinning derives the first section from that
        // coordinate alone.
        return section ?? SectionBinning.FirstSection(
            lowestModel.Value, sectionLength);
    }

    private async Task<IReadOnlyList<PlotSection>?> BinRawExtentAsync(
        long projectId, double sectionLength)
    {
        (double? min, double? max) = await _db.Query<RawDataTable>()
            .Where(r => r.ProjectId == projectId)
            .MinMaxAsync(r => r.GlobalProfileCoordinate);

        // Both ends must be present, otherwise null tells the caller there is no raw data to bin.
        return min is double datasetMin && max is double datasetMax
            ? SectionBinning.Bin(datasetMin, datasetMax, sectionLength)
            : null;
    }

    /// <summary>
    /// Lateral extents of each materialised line, from the raw data and
    /// station coordinates.
    /// </summary>
    private async Task<Dictionary<long, (double Min, double Max)>> ComputeLineBoundsAsync(
        long projectId, CancellationToken ct)
    {
        // A project without a bar width gets zero, which leaves only the fixed 5 m padding in
        // SnapLineBounds.
        double barWidth = await _barWidth.GetBarWidthAsync(projectId, ct) ?? 0.0;

        var coordinates = new List<LineCoordinateRow>();

        List<LineCoordinateRow> rawRows = await _db.Query<RawDataTable>()
            .Where(r => r.ProjectId == projectId)
            .Select(r => new LineCoordinateRow(r.LineId, r.LineProfileCoordinate))
            .ToListAsync(ct);
        // Raw rows and station rows are pooled, so a line's bounds cover whichever of the two
        // reaches further.
        coordinates.AddRange(rawRows);

        List<LineCoordinateRow> stationRows = await _db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId)
            .Select(s => new LineCoordinateRow(s.LineId, s.LineProfileCoordinate))
            .ToListAsync(ct);
        coordinates.AddRange(stationRows);

        // Snap the raw lateral range outward: pad by half the bar width plus
        // 5 m, then to the 5 m round labels. Tight data no longer looks half
        // cropped and most lines share the same tidy range.
        return coordinates
            .Where(c => c.LineId is not null
                        && c.LineProfileCoordinate is { } coordinate
                        && double.IsFinite(coordinate))
            .GroupBy(c => c.LineId!.Value)
            .ToDictionary(
                g => g.Key,
                g => SnapLineBounds(
                    g.Min(c => c.LineProfileCoordinate!.Value),
                    g.Max(c => c.LineProfileCoordinate!.Value),
                    barWidth));
    }

    /// <summary>
    /// Snaps a longest-dimension bound to the padded, round-number range used
    /// for plotting: expand by <c>barWidth / 2 + 5</c> metres on each side,
    /// then snap outward to multiples of 5.
    /// </summary>
    internal static (double Min, double Max) SnapLineBounds(
        double min, double max, double barWidth)
    {
        // A non-finite or non-positive bar width adds nothing. For example, min 12, max 87 and bar
        // width 4 give padding 7, then floor(5 / 5) * 5 = 5 and ceil(94 / 5) * 5 = 95, so the
        // range is (5, 95).
        double padding = (double.IsFinite(barWidth) && barWidth > 0 ? barWidth / 2.0 : 0.0) + 5.0;

        // Floor on the low side and ceiling on the high side only ever widen the padded range,
        // never cut into it.
        double snappedMin = Math.Floor((min - padding) / 5.0) * 5.0;
        double snappedMax = Math.Ceiling((max + padding) / 5.0) * 5.0;
        return (snappedMin, snappedMax);
    }


    /// <summary>
    /// Counts the distinct station numbers per line — through the configured
    /// line's memberships where a line has one, over the materialised line's
    /// stations otherwise.
    /// </summary>
    private async Task<Dictionary<long, int>> CountStationsPerLineAsync(
        long projectId,
        IReadOnlyList<LineTable> lines,
        bool invertibleOnly,
        CancellationToken ct)
    {
        // With invertibleOnly set, only stations having a usable gate come back, and both counts
        // below inherit that filter.
        List<StationRow> stationRows = await QueryStationRowsAsync(
            projectId, invertibleOnly, ct);
        // Serves twice: it drops memberships whose station was filtered out, and it supplies the
        // number when a membership has no display number.
        Dictionary<long, int> stationNumbersById = stationRows
            .ToDictionary(s => s.StationId, s => s.StationNumber);
        Dictionary<long, int> countsByMaterialisedLine = stationRows
            .Where(s => s.LineId is not null)
            .GroupBy(s => s.LineId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.Select(s => s.StationNumber).Distinct().Count());

        Dictionary<long, int> countsByConfigLine = new();
        // Memberships are loaded only when at least one file-origin line has a configured line;
        // otherwise every configured line counts as zero.
        if (lines.Any(l => l is { Origin: LineOrigin.File, ConfigLineId: not null }))
        {
            List<LineStationTable> memberships = await _db.Query<LineStationTable>()
                .Where(m => m.ProjectId == projectId)
                .ToListAsync(ct);
            // Distinct numbers per configured line, so two memberships showing the same display
            // number count once.
            countsByConfigLine = memberships
                .Where(m => stationNumbersById.ContainsKey(m.StationId))
                .GroupBy(m => m.ConfigLineId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(m => m.DisplayStationNumber
                            ?? stationNumbersById[m.StationId])
                        .Distinct()
                        .Count());
        }

        // A line with a configured id is counted through its memberships, any other line over its
        // own stations; a line with no matches gets 0.
        return lines.ToDictionary(
            l => l.LineId,
            l => l.ConfigLineId is { } configId
                ? countsByConfigLine.GetValueOrDefault(configId)
                : countsByMaterialisedLine.GetValueOrDefault(l.LineId));
    }

    /// <summary>
    /// Counts the distinct stations whose lateral coordinate falls within
    /// each section. One table query, then a binary search over the sorted
    /// coordinates per section.
    /// </summary>
    private async Task<int[]> CountStationsPerSectionAsync(
        long projectId,
        IReadOnlyList<PlotSection> sections,
        bool invertibleOnly,
        CancellationToken ct)
    {
        List<StationRow> rows = await QueryStationRowsAsync(projectId, invertibleOnly, ct);
        // Sorting makes the coordinates and the station rows parallel arrays in ascending order,
        // which the binary search needs.
        StationRow[] stations = rows.OrderBy(s => s.GlobalProfileCoordinate).ToArray();
        var coordinates = stations.Select(s => s.GlobalProfileCoordinate).ToArray();

        return sections.Select(section =>
        {
            // Identity is (LineId, StationNumber), not StationId: a station
            // straddling the gap-split radius stays as one row on each
            // side, and counting it twice would over-count the section.
            var stationsInSection = new HashSet<(long? LineId, int StationNumber)>();
            // Counts stations with From < coordinate < To; FirstIndexAbove skips any value equal
            // to From, and the loop stops at the first value not below To.
            for (int index = FirstIndexAbove(coordinates, section.From);
                 index < coordinates.Length && coordinates[index] < section.To;
                 index++)
            {
                stationsInSection.Add(
                    (stations[index].LineId, stations[index].StationNumber));
            }

            return stationsInSection.Count;
        }).ToArray();
    }

    /// <summary>
    /// Returns the index of the first element strictly greater than value, or the length when there
    /// is none. For [0, 5, 5, 10] and value 5 it returns 3.
    /// </summary>
    private static int FirstIndexAbove(double[] sorted, double value)
    {
        int low = 0;
        int high = sorted.Length;
        while (low < high)
        {
            // The middle index stays in [low, high) and is always below the array length, so the
            // read cannot go past the end.
            int middle = (low + high) / 2;
            if (sorted[middle] > value)
            {
                high = middle;
            }
            else
            {
                low = middle + 1;
            }
        }

        return low;
    }

    /// <summary>
    /// Station with its line, number and global profile coordinate.
    /// </summary>
    private sealed record StationRow(
        long StationId,
        long? LineId,
        int StationNumber,
        double GlobalProfileCoordinate);

    /// <summary>
    /// Smallest single-precision value above 1e-25, as a double. Stored dBdt
    /// magnitudes below it are treated as not usable.
    /// </summary>
    private static readonly double MinimumUsableStoredDbDt = SmallestUsableStoredDbDt();

    /// <summary>
    /// True when at least one gate is clean or bottom-clipped, not noisy,
    /// and carries a usable dBdt magnitude and a positive Std.
    /// </summary>
    private static readonly string AnyUsableGateSql =
        $"""
        EXISTS (
            SELECT 1 FROM json_each(s.{nameof(StationStackTable.Filtered)}) AS gate
            WHERE (gate.value = {(int)FilterType.Clean}
                   OR (gate.value & {(int)FilterType.BottomClip}) <> 0)
              AND (gate.value & {(int)FilterType.Noisy}) = 0
              AND abs(json_extract(s.{nameof(StationStackTable.dBdt)}, '$[' || gate.key || ']'))
                  >= @minimumDbDt
              AND json_extract(s.{nameof(StationStackTable.Std)}, '$[' || gate.key || ']') > 0)
        """;

    /// <summary>
    /// Steps up one float at a time from 1e-25f until the float, widened to double, is above the
    /// double 1e-25.
    /// </summary>
    private static double SmallestUsableStoredDbDt()
    {
        float value = 1e-25f;
        while (value <= 1e-25)
        {
            value = MathF.BitIncrement(value);
        }

        // Going through the invariant string turns the float into the double nearest its shortest
        // decimal form, not its exact binary value.
        return double.Parse(
            value.ToString(CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Station rows of a project, optionally only those with a usable gate,
    /// in one direct SQL query.
    /// </summary>
    private async Task<List<StationRow>> QueryStationRowsAsync(
        long projectId, bool invertibleOnly, CancellationToken ct)
    {
        using SQLiteCommand command = _db.CreateCommand();
        // The usable-gate clause is appended only for invertibleOnly, and it references
        // @minimumDbDt, which must then be bound below.
        command.CommandText =
            $"""
            SELECT s.{nameof(StationStackTable.StationId)}, s.{nameof(StationStackTable.LineId)},
                   s.{nameof(StationStackTable.StationNumber)}, s.{nameof(StationStackTable.GlobalProfileCoordinate)}
            FROM {typeof(StationStackTable).TableName()} AS s
            WHERE s.{nameof(StationStackTable.ProjectId)} = @projectId{(invertibleOnly ? " AND " + AnyUsableGateSql : string.Empty)};
            """;
        // Both values are bound as parameters; only column and table names are put into the text.
        command.Parameters.AddWithValue("@projectId", projectId);
        if (invertibleOnly)
        {
            // The threshold is bound only when the clause that uses it is present.
            command.Parameters.AddWithValue("@minimumDbDt", MinimumUsableStoredDbDt);
        }

        var rows = new List<StationRow>();
        // Columns are read by position, so they must stay in the SELECT order: id, line, number,
        // coordinate.
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A null line id stays null, so such stations are left out of the per-line counts but
            // still count per section.
            rows.Add(new StationRow(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? null : reader.GetInt64(1),
                reader.GetInt32(2),
                reader.GetDouble(3)));
        }

        return rows;
    }

    /// <summary>
    /// One row of a project's lateral coordinates, for the snapped line
    /// bounds.
    /// </summary>
    private sealed record LineCoordinateRow(long? LineId, double? LineProfileCoordinate);
}
