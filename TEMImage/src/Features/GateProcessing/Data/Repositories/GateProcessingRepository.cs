/*
 * Negates stored gate (dBdt) values of station stack and raw stack rows in a project, and reads
 * gate selections and per-line or per-section sounding counts for display. Each public flip method
 * normalizes its input, gathers the target rows, and negates them inside one database transaction.
 * While it runs it fills three sets (station ids, raw ids, moments) that BuildOutcome turns into
 * the result. Rows are found by explicit ids, by line (config-line memberships or, for lines
 * without a config id, the legacy columns) or by profile-coordinate sections. Sibling expansion
 * pairs a station with the station of the other transmitter moment that has the same file, station
 * number and line number.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.GateProcessing.Domain.Entities;
using TEMImage.Features.GateProcessing.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;

namespace TEMImage.Features.GateProcessing.Data.Repositories;

/// <summary>
/// Persisted gate mutations. Sign flips negate the stored dBdt values of
/// station or raw stack rows and always run inside one transaction; raw
/// flips also report the station stacks built from the flipped raw rows.
/// </summary>
public sealed class GateProcessingRepository : IGateProcessingRepository
{
    private readonly ILogger<GateProcessingRepository>? _logger;
    /// <summary>
    /// Runs every query and transaction in this class; the flip helpers receive the
    /// transaction-scoped instance as their db parameter instead.
    /// </summary>
    private readonly IDatabaseService _db;
    /// <summary>
    /// Used only by GetGateSummaryAsync, to get plot sections for projects that have no lines.
    /// </summary>
    private readonly ISectionService _sectionService;

    // Keep each IN(...) under SQLite's parameter limit.
    private const int MembershipIdBatchSize = 500;

    /// <param name="databaseService">The project's database.</param>
    /// <param name="sectionService">The section-navigation backend (plot sections).</param>
    /// <param name="logger">Optional.</param>
    public GateProcessingRepository(
        IDatabaseService databaseService,
        ISectionService sectionService,
        ILogger<GateProcessingRepository>? logger = null)
    {
        // Both collaborators are required, so a null throws here rather than on first use; the
        // logger alone may be null.
        _db = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _sectionService = sectionService ?? throw new ArgumentNullException(nameof(sectionService));
        _logger = logger;
    }

    /// <summary>
    /// Negate the gate values of the rows named by the supplied targets,
    /// optionally together with the rows of the sibling transmitter moment.
    /// </summary>
    public async Task<GateProcessingOutcome> FlipSignAsync(
        int projectId,
        IReadOnlyCollection<GateMutationTarget> targets,
        bool expandToSibling,
        CancellationToken cancellationToken = default)
    {
        // A null or empty target list needs no transaction and yields the shared empty outcome.
        if (targets == null || targets.Count == 0)
            return GateProcessingOutcome.Empty;

        // Dropping null, negative-gate and duplicate targets can empty the list; that case also
        // returns before a transaction is opened.
        var distinctTargets = DistinctTargets(targets);
        if (distinctTargets.Count == 0)
            return GateProcessingOutcome.Empty;

        // These sets are passed to the helpers, which add to them as they flip, so ids reached by
        // several targets are reported once.
        var impactedStationIds = new HashSet<long>();
        var updatedRawIds = new HashSet<long>();
        var impactedMoments = new HashSet<MomentType>();
        // Station and raw flips, and the lookup of stations built from flipped raw rows, all
        // commit or fail together.
        await _db.InTransactionAsync("GateProcessing.FlipSign", async db =>
        {
            // Each helper keeps only the targets of its own source type, so a mixed list flips
            // both kinds of row in the same transaction.
            await FlipSignStationTargetsAsync(db, projectId, distinctTargets, expandToSibling, impactedStationIds, impactedMoments, cancellationToken);
            await FlipSignRawTargetsAsync(db, projectId, distinctTargets, expandToSibling, updatedRawIds, impactedMoments, cancellationToken);

            // Only raw rows that were actually negated lead to the owning station stacks being
            // looked up; those stations are reported as impacted, not flipped.
            if (updatedRawIds.Count > 0)
            {
                await ResolveStationImpactsAsync(db, projectId, updatedRawIds, impactedStationIds, cancellationToken);
            }
        });

        // The sets are read only after the transaction has completed.
        return BuildOutcome(impactedStationIds, updatedRawIds, impactedMoments);
    }

    /// <summary>
    /// Flips the station stack rows named by StationStack targets, plus their siblings when asked,
    /// and records each flipped station id and its moment.
    /// </summary>
    private async Task FlipSignStationTargetsAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyCollection<GateMutationTarget> targets,
        bool expandToSibling,
        ISet<long> impactedStationIds,
        ISet<MomentType> impactedMoments,
        CancellationToken cancellationToken)
    {
        var stationIds = targets
            .Where(t => t.Source == SourceType.StationStack)
            .Select(t => t.DataId)
            .Distinct()
            .ToList();

        if (stationIds.Count == 0)
            return;

        // Sibling expansion keeps the requested ids and adds, for each station found, the matching
        // station of the other moment.
        var idsToFlip = expandToSibling
            ? await ResolveSiblingStationIdsAsync(db, projectId, stationIds, cancellationToken)
            : stationIds;

        foreach (var stationId in idsToFlip)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // One lookup per id; an id with no row in this project gives null, which
            // FlipStationRowAsync turns into false, so nothing is recorded for it.
            var row = await db.Query<StationStackTable>()
                              .FirstOrDefaultAsync(s => s.ProjectId == projectId && s.StationId == stationId, cancellationToken);
            if (await FlipStationRowAsync(db, row, cancellationToken))
            {
                impactedStationIds.Add(stationId);
                // The null-forgiving access holds because FlipStationRowAsync returns true only
                // for a non-null row with values.
                impactedMoments.Add(row!.TransmitterMoment);
            }
        }
    }

    /// <summary>
    /// Flips the raw rows named by RawStack targets, plus the raw rows of sibling stations when
    /// asked, and records each flipped raw id and its moment.
    /// </summary>
    private async Task FlipSignRawTargetsAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyCollection<GateMutationTarget> targets,
        bool expandToSibling,
        ISet<long> updatedRawIds,
        ISet<MomentType> impactedMoments,
        CancellationToken cancellationToken)
    {
        var rawIds = targets
            .Where(t => t.Source == SourceType.RawStack)
            .Select(t => t.DataId)
            .Distinct()
            .ToList();

        if (rawIds.Count == 0)
            return;

        var idsToFlip = expandToSibling
            ? await ResolveSiblingRawIdsAsync(db, projectId, rawIds, cancellationToken)
            : rawIds;

        // The project filter drops any id that belongs to another project or does not exist, so
        // only loaded rows can be flipped or reported.
        var rows = await db.Query<RawDataTable>()
            .Where(r => r.ProjectId == projectId && idsToFlip.Contains(r.RawDataId))
            .ToListAsync(cancellationToken);

        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rows with no stored values are skipped and are not reported as updated.
            if (await FlipRawRowAsync(db, row, cancellationToken))
            {
                updatedRawIds.Add(row.RawDataId);
                impactedMoments.Add(row.TransmitterMoment);
            }
        }
    }

    /// <inheritdoc />
    public async Task<GateProcessingOutcome> FlipSignByLineAsync(
        int projectId,
        IReadOnlyList<int> lineNumbers,
        MomentFilter moments,
        SourceType source,
        CancellationToken cancellationToken = default)
    {
        // Duplicate line numbers are removed, and a null list becomes empty.
        var lines = NormalizeLineNumbers(lineNumbers);
        var momentTypes = ResolveMoments(moments);
        // An empty line list or a filter with neither Low nor High set returns before any query or
        // transaction.
        if (lines.Count == 0 || momentTypes.Count == 0)
            return GateProcessingOutcome.Empty;

        var impactedStationIds = new HashSet<long>();
        var updatedRawIds = new HashSet<long>();
        var impactedMoments = new HashSet<MomentType>();

        await _db.InTransactionAsync("GateProcessing.FlipByLine", async db =>
        {
            // Any source other than StationStack takes the raw branch.
            if (source == SourceType.StationStack)
            {
                var rows = await LoadStationRowsByLineAsync(db, projectId, lines, momentTypes, cancellationToken);
                foreach (var row in rows)
                {
                    if (await FlipStationRowAsync(db, row, cancellationToken))
                    {
                        impactedStationIds.Add(row.StationId);
                        impactedMoments.Add(row.TransmitterMoment);
                    }
                }
            }
            else
            {
                var rows = await LoadRawRowsByLineAsync(db, projectId, lines, momentTypes, cancellationToken);
                foreach (var row in rows)
                {
                    if (await FlipRawRowAsync(db, row, cancellationToken))
                    {
                        updatedRawIds.Add(row.RawDataId);
                        impactedMoments.Add(row.TransmitterMoment);
                    }
                }

                // As in FlipSignAsync, station stacks whose UsedRawIds hold a flipped raw id are
                // added to the impacted stations.
                if (updatedRawIds.Count > 0)
                    await ResolveStationImpactsAsync(db, projectId, updatedRawIds, impactedStationIds, cancellationToken);
            }
        });

        return BuildOutcome(impactedStationIds, updatedRawIds, impactedMoments);
    }

    /// <inheritdoc />
    public async Task<GateProcessingOutcome> FlipSignBySectionAsync(
        int projectId,
        IReadOnlyList<PlotSection> sections,
        MomentFilter moments,
        SourceType source,
        CancellationToken cancellationToken = default)
    {
        var sectionList = NormalizeSections(sections);
        var momentTypes = ResolveMoments(moments);
        if (sectionList.Count == 0 || momentTypes.Count == 0)
            return GateProcessingOutcome.Empty;

        // The source check runs after the empty-input returns, so empty sections or moments give
        // an empty outcome for any source; otherwise a non-station source throws
        // NotSupportedException.
        EnsureStationStackSource(source);

        var impactedStationIds = new HashSet<long>();
        var updatedRawIds = new HashSet<long>();
        var impactedMoments = new HashSet<MomentType>();

        await _db.InTransactionAsync("GateProcessing.FlipBySection", async db =>
        {
            var stations = await LoadStationRowsBySectionAsync(db, projectId, sectionList, momentTypes, cancellationToken);
            foreach (var station in stations)
            {
                if (await FlipStationRowAsync(db, station, cancellationToken))
                {
                    impactedStationIds.Add(station.StationId);
                    impactedMoments.Add(station.TransmitterMoment);
                }
            }
        });

        // updatedRawIds stays empty on this path, since only station rows are flipped.
        return BuildOutcome(impactedStationIds, updatedRawIds, impactedMoments);
    }

    /// <summary>
    /// Read-only counterpart of FlipSignByLineAsync: it loads the same rows, outside any
    /// transaction, and reports which requested gates each row has.
    /// </summary>
    public async Task<IReadOnlyList<StationGateSelection>> GetStationGatesByLineAsync(
        int projectId,
        IReadOnlyList<int> lineNumbers,
        MomentFilter moments,
        IReadOnlyList<int> gates,
        CancellationToken cancellationToken = default)
    {
        var lines = NormalizeLineNumbers(lineNumbers);
        var momentTypes = ResolveMoments(moments);
        if (lines.Count == 0 || momentTypes.Count == 0)
            return Array.Empty<StationGateSelection>();

        var rows = await LoadStationRowsByLineAsync(_db, projectId, lines, momentTypes, cancellationToken);
        return ToSelections(rows, gates);
    }

    /// <summary>
    /// Read-only counterpart of FlipSignBySectionAsync; section rows are selected by half-open
    /// profile-coordinate ranges.
    /// </summary>
    public async Task<IReadOnlyList<StationGateSelection>> GetStationGatesBySectionAsync(
        int projectId,
        IReadOnlyList<PlotSection> sections,
        MomentFilter moments,
        IReadOnlyList<int> gates,
        CancellationToken cancellationToken = default)
    {
        var sectionList = NormalizeSections(sections);
        var momentTypes = ResolveMoments(moments);
        if (sectionList.Count == 0 || momentTypes.Count == 0)
            return Array.Empty<StationGateSelection>();

        var rows = await LoadStationRowsBySectionAsync(_db, projectId, sectionList, momentTypes, cancellationToken);
        return ToSelections(rows, gates);
    }

    // Resolve each station row to its id, moment and the requested gate
    // indices that exist on it; rows without any such gate are skipped.
    private static IReadOnlyList<StationGateSelection> ToSelections(
        IReadOnlyList<StationStackTable> rows,
        IReadOnlyList<int>? gates)
    {
        var selections = new List<StationGateSelection>(rows.Count);
        foreach (var row in rows)
        {
            // A row with null dBdt counts as having zero gates, so it yields no selection.
            var resolvedGates = ResolveGates(row.dBdt?.Count ?? 0, gates);
            if (resolvedGates.Count == 0)
                continue;

            selections.Add(new StationGateSelection(row.StationId, row.TransmitterMoment, resolvedGates));
        }

        return selections;
    }

    /// <summary>
    /// Maps requested gate indices onto a row with gateCount values. Example: gateCount 5 and gates
    /// [4, -1, 7, 2, 2] give [2, 4]; gates null gives [0, 1, 2, 3, 4]; gateCount 0 gives an empty
    /// list whatever was requested.
    /// </summary>
    private static IReadOnlyList<int> ResolveGates(int gateCount, IReadOnlyList<int>? gates)
    {
        if (gateCount <= 0)
            return Array.Empty<int>();

        if (gates is null)
        {
            var all = new List<int>(gateCount);
            for (int gate = 0; gate < gateCount; gate++)
                all.Add(gate);
            return all;
        }

        // Out-of-range indices are dropped, duplicates removed, and the result sorted ascending.
        return gates.Where(g => g >= 0 && g < gateCount).Distinct().OrderBy(g => g).ToList();
    }

    /// <summary>
    /// Builds the counts of soundings per line (or per plot section when the project has no lines)
    /// and the gate count for each moment type.
    /// </summary>
    public async Task<ProjectGateSummary> GetGateSummaryAsync(int projectId, CancellationToken cancellationToken = default)
    {
        var empty = new ProjectGateSummary(Array.Empty<LineSoundingTally>(), 0, 0, false);
        // Ids of zero or less return the empty summary without touching the database.
        if (projectId <= 0)
            return empty;

        var rows = await _db.Query<StationStackTable>()
                            .Where(s => s.ProjectId == projectId)
                            .ToListAsync(cancellationToken);
        if (rows.Count == 0)
            return empty;

        // The gate count per moment type is the longest dBdt series among
        // the project's station stacks.
        int lowGateCount = 0, highGateCount = 0;
        // Any moment other than Low counts toward the high gate count. Example: Low rows with 20
        // and 24 values and a High row with 30 give 24 and 30.
        foreach (var row in rows)
        {
            int gateCount = row.dBdt?.Count ?? 0;
            if (row.TransmitterMoment == MomentType.Low)
                lowGateCount = Math.Max(lowGateCount, gateCount);
            else
                highGateCount = Math.Max(highGateCount, gateCount);
        }

        // Projects with lines are tallied per line; all others fall back to
        // plot sections below.
        var lines = await _db.Query<LineTable>()
                             .Where(l => l.ProjectId == projectId)
                             .OrderBy(l => l.LineNumber)
                             .ToListAsync(cancellationToken);
        // When the project has any lines, the section fallback is not used at all.
        if (lines.Count > 0)
        {
            var configLineIds = lines
                .Where(line => line.ConfigLineId.HasValue)
                .Select(line => line.ConfigLineId!.Value)
                .Distinct()
                .ToList();
            // The membership query runs only when some line has a config line id; otherwise every
            // line is tallied from the station rows' LineNumber.
            var memberships = configLineIds.Count == 0
                ? new List<LineStationTable>()
                : await _db.Query<LineStationTable>()
                    .Where(membership => membership.ProjectId == projectId
                        && configLineIds.Contains(membership.ConfigLineId))
                    .ToListAsync(cancellationToken);

            // The line path always reports false for spansMultipleFiles.
            return new ProjectGateSummary(
                BuildLineTallies(lines, rows, memberships),
                lowGateCount,
                highGateCount,
                false);
        }

        // The section query throws when the project has no data; the summary
        // then simply has no sections.
        IReadOnlyList<PlotSection> sections;
        try
        {
            // Sections come in Measurements navigation mode; a project without data yields no
            // sections, so the tallies are empty.
            sections = await _sectionService.GetProjectSectionsAsync(
                projectId, SectionNavigationMode.Measurements, null, false, false, cancellationToken);
        }
        catch (ProjectHasNoDataException)
        {
            sections = Array.Empty<PlotSection>();
        }

        return new ProjectGateSummary(
            BuildSectionTallies(rows, sections, out bool spansMultipleFiles),
            lowGateCount,
            highGateCount,
            spansMultipleFiles);
    }

    // ------------------------------------------------------------------
    // Soundings summary tallies
    // ------------------------------------------------------------------

    // Counts distinct station numbers per line and moment type. Lines with a
    // config line id use their station memberships; other lines group the
    // station rows by line number. Lines without stations are left out.
    private static List<LineSoundingTally> BuildLineTallies(
        IReadOnlyList<LineTable> lines,
        IReadOnlyList<StationStackTable> rows,
        IReadOnlyList<LineStationTable> memberships)
    {
        // Station ids are unique keys, so each membership resolves to at most one loaded row.
        var rowsById = rows.ToDictionary(row => row.StationId);

        var rowsByLineNumber = rows
            .GroupBy(row => row.LineNumber)
            .ToDictionary(group => group.Key, group => group.ToList());

        var membershipsByLineId = memberships
            .GroupBy(membership => membership.ConfigLineId)
            .ToDictionary(group => group.Key, group => group.ToList());

        var tallies = new List<LineSoundingTally>(lines.Count);
        foreach (var line in lines)
        {
            var lowStations = new HashSet<int>();
            var highStations = new HashSet<int>();

            // A line with a config id is tallied only from its memberships; it does not fall back
            // to LineNumber even when it has no memberships.
            if (line.ConfigLineId is { } configId)
            {
                if (membershipsByLineId.TryGetValue(configId, out var lineMemberships))
                {
                    foreach (var membership in lineMemberships)
                    {
                        // Memberships that point to a station not among this project's rows are
                        // ignored.
                        if (!rowsById.TryGetValue(membership.StationId, out var row))
                            continue;
                        var destination = row.TransmitterMoment == MomentType.Low ? lowStations : highStations;
                        // The membership's display number wins over the row's own number; stations
                        // sharing a number count once per moment.
                        destination.Add(membership.DisplayStationNumber ?? row.StationNumber);
                    }
                }
            }
            else if (rowsByLineNumber.TryGetValue(line.LineNumber, out var lineRows))
            {
                // Like LoadStationRowsByLineAsync's legacy query, rows are
                // grouped by their LineNumber.
                foreach (var row in lineRows)
                {
                    var destination = row.TransmitterMoment == MomentType.Low ? lowStations : highStations;
                    destination.Add(row.StationNumber);
                }
            }

            // A line with no counted station in either moment is left out of the tallies.
            if (lowStations.Count > 0 || highStations.Count > 0)
            {
                // Line tallies carry no range, so From and To are zero.
                tallies.Add(new LineSoundingTally(line.LineNumber, lowStations.Count, highStations.Count, false, 0d, 0d));
            }
        }

        return tallies;
    }

    // Counts stations per plot section and moment type; sections without
    // stations are left out. spansMultipleFiles covers all rows.
    private static List<LineSoundingTally> BuildSectionTallies(
        IReadOnlyList<StationStackTable> rows,
        IReadOnlyList<PlotSection> sections,
        out bool spansMultipleFiles)
    {
        // Computed before the empty-sections return, so a project with rows from two files but no
        // sections still reports true.
        spansMultipleFiles = rows.Select(r => r.FileId).Distinct().Count() > 1;
        if (sections.Count == 0)
            return new List<LineSoundingTally>();

        // Sets of station ids, one per section for each moment, so a station is counted once per
        // section.
        var lowStationsPerSection = new HashSet<long>[sections.Count];
        var highStationsPerSection = new HashSet<long>[sections.Count];
        for (int i = 0; i < sections.Count; i++)
        {
            lowStationsPerSection[i] = new HashSet<long>();
            highStationsPerSection[i] = new HashSet<long>();
        }

        foreach (var row in rows)
        {
            // Rows whose coordinate lies outside every section count nowhere.
            int index = IndexOfSection(sections, row.GlobalProfileCoordinate);
            if (index < 0)
                continue;
            (row.TransmitterMoment == MomentType.Low
                ? lowStationsPerSection[index]
                : highStationsPerSection[index]).Add(row.StationId);
        }

        var tallies = new List<LineSoundingTally>(sections.Count);
        for (int i = 0; i < sections.Count; i++)
        {
            int lowCount = lowStationsPerSection[i].Count;
            int highCount = highStationsPerSection[i].Count;
            if (lowCount == 0 && highCount == 0)
                continue;
            // Section tallies have no line, so they use -1 for the line number and set IsSection
            // with the section's range.
            tallies.Add(new LineSoundingTally(
                -1,
                lowCount,
                highCount,
                IsSection: true,
                From: sections[i].From,
                To: sections[i].To));
        }
        return tallies;
    }

    // Half-open ranges [From, To); linear scan.
    private static int IndexOfSection(IReadOnlyList<PlotSection> sections, double coordinate)
    {
        // The first section that matches wins. Example: with [0, 100) and [100, 200), coordinate
        // 100 goes to index 1, and 200 matches neither, giving -1.
        for (int i = 0; i < sections.Count; i++)
        {
            if (coordinate >= sections[i].From && coordinate < sections[i].To)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Negates one station row's values in place by station id. A null row, null values or an empty
    /// list returns false without an update, and callers record only rows that return true.
    /// </summary>
    private static async Task<bool> FlipStationRowAsync(IDatabaseService db, StationStackTable? row, CancellationToken cancellationToken)
    {
        if (row?.dBdt == null || row.dBdt.Count == 0)
            return false;

        // Each value becomes its negation, e.g. [1.5, -0.2] becomes [-1.5, 0.2]; flipping twice
        // restores the stored values.
        var flipped = row.dBdt.Select(v => -v).ToList();
        await db.UpdateAsync<StationStackTable>(s => s.StationId == row.StationId, new { dBdt = flipped }, cancellationToken);
        return true;
    }

    /// <summary>
    /// Same as FlipStationRowAsync for a raw data row, keyed by RawDataId; the row is never null
    /// here since callers pass rows they loaded.
    /// </summary>
    private static async Task<bool> FlipRawRowAsync(IDatabaseService db, RawDataTable row, CancellationToken cancellationToken)
    {
        if (row.dBdt == null || row.dBdt.Count == 0)
            return false;

        var flipped = row.dBdt.Select(v => -v).ToList();
        await db.UpdateAsync<RawDataTable>(r => r.RawDataId == row.RawDataId, new
        {
            dBdt = flipped
        }, cancellationToken);
        return true;
    }

    /// <summary>
    /// Loads the station rows of the given lines for the given moments. Lines with a config line id
    /// are resolved through station memberships, all other lines through the row's LineNumber, and
    /// the shared seen set keeps each station once.
    /// </summary>
    private async Task<List<StationStackTable>> LoadStationRowsByLineAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyList<int> lineNumbers,
        IReadOnlyList<MomentType> momentTypes,
        CancellationToken cancellationToken)
    {
        var result = new List<StationStackTable>();
        var seen = new HashSet<long>();
        // Line numbers that do not exist in the project are dropped here.
        var lines = await ResolveLinesAsync(db, projectId, lineNumbers, cancellationToken);
        var configLineIds = lines
            .Where(line => line.ConfigLineId.HasValue)
            .Select(line => line.ConfigLineId!.Value)
            .ToList();

        if (configLineIds.Count > 0)
        {
            // Membership station ids are not filtered by moment here; AddStationRowsByIdsAsync
            // applies the project and moment filters.
            var stationIds = await db.Query<LineStationTable>()
                .Where(membership => membership.ProjectId == projectId
                    && configLineIds.Contains(membership.ConfigLineId))
                .Select(membership => membership.StationId)
                .ToListAsync(cancellationToken);

            await AddStationRowsByIdsAsync(db, projectId, stationIds, momentTypes, result, seen, cancellationToken);
        }

        // Legacy lines are those without a config id; their stations are matched on LineNumber,
        // one query per moment.
        var legacyLineNumbers = lines.Where(line => !line.ConfigLineId.HasValue)
            .Select(line => line.LineNumber)
            .ToList();
        if (legacyLineNumbers.Count > 0)
        {
            foreach (var moment in momentTypes)
            {
                AddDistinctStationRows(await db.Query<StationStackTable>().Where(s =>
                    s.ProjectId == projectId
                    && legacyLineNumbers.Contains(s.LineNumber)
                    && s.TransmitterMoment == moment).ToListAsync(cancellationToken), result, seen);
            }
        }

        return result;
    }

    /// <summary>
    /// Loads station rows whose profile coordinate lies in [From, To) of any section, one query per
    /// section and moment; stations in overlapping sections are kept once through the seen set.
    /// </summary>
    private async Task<List<StationStackTable>> LoadStationRowsBySectionAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyList<PlotSection> sections,
        IReadOnlyList<MomentType> momentTypes,
        CancellationToken cancellationToken)
    {
        var result = new List<StationStackTable>();
        var seen = new HashSet<long>();

        foreach (var section in sections)
        {
            double from = section.From;
            double to = section.To;

            foreach (var moment in momentTypes)
            {
                var rows = await db.Query<StationStackTable>()
                                   .Where(s => s.ProjectId == projectId
                                            && s.TransmitterMoment == moment
                                            && s.GlobalProfileCoordinate >= from
                                            && s.GlobalProfileCoordinate < to)
                                   .ToListAsync(cancellationToken);

                foreach (var row in rows)
                {
                    if (seen.Add(row.StationId))
                        result.Add(row);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Raw counterpart of LoadStationRowsByLineAsync: config lines go through raw-data line
    /// memberships, and other lines match raw rows on LineId rather than line number.
    /// </summary>
    private async Task<List<RawDataTable>> LoadRawRowsByLineAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyList<int> lineNumbers,
        IReadOnlyList<MomentType> momentTypes,
        CancellationToken cancellationToken)
    {
        var result = new List<RawDataTable>();
        var seen = new HashSet<long>();
        var lines = await ResolveLinesAsync(db, projectId, lineNumbers, cancellationToken);
        var configLineIds = lines
            .Where(line => line.ConfigLineId.HasValue)
            .Select(line => line.ConfigLineId!.Value)
            .ToList();

        if (configLineIds.Count > 0)
        {
            // This membership query has no project filter; AddRawRowsByIdsAsync restricts the rows
            // to the project.
            var rawIds = await db.Query<RawDataLineMembershipTable>()
                .Where(membership => configLineIds.Contains(membership.ConfigLineId))
                .Select(membership => membership.RawDataId)
                .ToListAsync(cancellationToken);

            await AddRawRowsByIdsAsync(db, projectId, rawIds, momentTypes, result, seen, cancellationToken);
        }

        // Legacy raw rows are queried one line and one moment at a time.
        var legacyLineIds = lines.Where(line => !line.ConfigLineId.HasValue)
            .Select(line => line.LineId)
            .ToList();
        if (legacyLineIds.Count > 0)
        {
            foreach (var legacyLineId in legacyLineIds)
            {
                foreach (var moment in momentTypes)
                {
                    AddDistinctRawRows(await db.Query<RawDataTable>().Where(r =>
                        r.ProjectId == projectId
                        && r.LineId == legacyLineId
                        && r.TransmitterMoment == moment).ToListAsync(cancellationToken), result, seen);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Resolves line numbers to this project's LineTable rows in batches; numbers with no line are
    /// dropped. A number listed twice by the caller would appear twice, but every caller passes a
    /// list that is already distinct.
    /// </summary>
    private static async Task<List<LineTable>> ResolveLinesAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyList<int> lineNumbers,
        CancellationToken cancellationToken)
    {
        // Lines are returned in the order the caller listed them, not in
        // database order.
        var resolved = new List<LineTable>(lineNumbers.Count);
        foreach (var numbers in lineNumbers.Distinct().Chunk(MembershipIdBatchSize))
        {
            var batch = numbers.ToList();
            var lines = await db.Query<LineTable>()
                .Where(candidate => candidate.ProjectId == projectId && batch.Contains(candidate.LineNumber))
                .ToListAsync(cancellationToken);
            resolved.AddRange(lines);
        }

        // ToDictionary needs the matched lines to have distinct line numbers within the project.
        var byNumber = resolved.ToDictionary(line => line.LineNumber);
        return lineNumbers.Where(byNumber.ContainsKey).Select(lineNumber => byNumber[lineNumber]).ToList();
    }

    /// <summary>
    /// Queries station rows by id in batches, once per moment per batch. Example: 1200 ids and both
    /// moments give three batches (500, 500, 200) and six queries.
    /// </summary>
    private static async Task AddStationRowsByIdsAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyCollection<long> stationIds,
        IReadOnlyList<MomentType> momentTypes,
        ICollection<StationStackTable> result,
        ISet<long> seen,
        CancellationToken cancellationToken)
    {
        foreach (var ids in stationIds.Distinct().Chunk(MembershipIdBatchSize))
        {
            var idList = ids.ToList();
            foreach (var moment in momentTypes)
            {
                AddDistinctStationRows(await db.Query<StationStackTable>()
                    .Where(row => row.ProjectId == projectId
                        && idList.Contains(row.StationId)
                        && row.TransmitterMoment == moment)
                    .ToListAsync(cancellationToken), result, seen);
            }
        }
    }

    /// <summary>
    /// Same batching as AddStationRowsByIdsAsync, applied to raw data rows keyed by RawDataId.
    /// </summary>
    private static async Task AddRawRowsByIdsAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyCollection<long> rawIds,
        IReadOnlyList<MomentType> momentTypes,
        ICollection<RawDataTable> result,
        ISet<long> seen,
        CancellationToken cancellationToken)
    {
        foreach (var ids in rawIds.Distinct().Chunk(MembershipIdBatchSize))
        {
            var idList = ids.ToList();
            foreach (var moment in momentTypes)
            {
                AddDistinctRawRows(await db.Query<RawDataTable>()
                    .Where(row => row.ProjectId == projectId
                        && idList.Contains(row.RawDataId)
                        && row.TransmitterMoment == moment)
                    .ToListAsync(cancellationToken), result, seen);
            }
        }
    }

    /// <summary>
    /// True only when the provider's type is a constructed generic SQLiteProvider&lt;&gt;; any
    /// other provider type returns false.
    /// </summary>
    private static bool IsSQLiteProvider(System.Linq.IQueryProvider provider)
    {
        var type = provider.GetType();
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(SQLiteProvider<>);
    }

    /// <summary>
    /// Just the columns needed to find a station's sibling and to report its id.
    /// </summary>
    private sealed record OwnerStation(long StationId, long FileId, int StationNumber, int LineNumber, MomentType TransmitterMoment);

    /// <summary>
    /// Finds the station stacks whose UsedRawIds contains any of the given raw ids. It first
    /// narrows the search to the files of those raw rows; no matching raw row means an empty result
    /// without the station query.
    /// </summary>
    private static async Task<List<OwnerStation>> LoadOwnerStationsAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyList<long> rawIds,
        CancellationToken cancellationToken)
    {
        var fileIdsQuery = db.Query<RawDataTable>()
            .Where(r => r.ProjectId == projectId && rawIds.Contains(r.RawDataId))
            .Select(r => new { r.FileId });

        List<long> fileIds;
        // With the SQLite provider the query is awaited; with any other provider it is enumerated
        // synchronously. Both paths give the same distinct file ids.
        if (IsSQLiteProvider(fileIdsQuery.Provider))
            fileIds = (await fileIdsQuery.ToListAsync(cancellationToken)).Select(r => r.FileId).Distinct().ToList();
        else
            fileIds = fileIdsQuery.ToList().Select(r => r.FileId).Distinct().ToList();

        if (fileIds.Count == 0)
            return new List<OwnerStation>();

        // Matching rows must be in the project, in one of those files, and list at least one given
        // raw id in UsedRawIds.
        var stationsQuery = db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId && fileIds.Contains(s.FileId) && rawIds.Any(id => s.UsedRawIds.Contains(id)))
            .Select(s => new { s.StationId, s.FileId, s.StationNumber, s.LineNumber, s.TransmitterMoment });

        List<OwnerStation> results;
        if (IsSQLiteProvider(stationsQuery.Provider))
        {
            var list = await stationsQuery.ToListAsync(cancellationToken);
            results = list.Select(s => new OwnerStation(s.StationId, s.FileId, s.StationNumber, s.LineNumber, s.TransmitterMoment)).ToList();
        }
        else
        {
            var list = stationsQuery.ToList();
            results = list.Select(s => new OwnerStation(s.StationId, s.FileId, s.StationNumber, s.LineNumber, s.TransmitterMoment)).ToList();
        }

        return results;
    }

    /// <summary>
    /// Adds only rows whose id the seen set does not yet hold, so results from several queries
    /// merge without duplicates and keep first-seen order.
    /// </summary>
    private static void AddDistinctStationRows(IEnumerable<StationStackTable> rows, ICollection<StationStackTable> result, ISet<long> seen)
    {
        foreach (var row in rows)
        {
            if (seen.Add(row.StationId))
                result.Add(row);
        }
    }

    private static void AddDistinctRawRows(IEnumerable<RawDataTable> rows, ICollection<RawDataTable> result, ISet<long> seen)
    {
        foreach (var row in rows)
        {
            if (seen.Add(row.RawDataId))
                result.Add(row);
        }
    }

    /// <summary>
    /// Returns the given station ids plus, for each of them found in the project, one station with
    /// the same file, station number and line number but a different moment. Ids not found in the
    /// project stay in the list.
    /// </summary>
    private async Task<List<long>> ResolveSiblingStationIdsAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyCollection<long> stationIds,
        CancellationToken cancellationToken)
    {
        var stations = await db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId && stationIds.Contains(s.StationId))
            .ToListAsync(cancellationToken);

        var allIds = new HashSet<long>(stationIds);

        foreach (var station in stations)
        {
            // FirstOrDefault picks at most one sibling per station.
            var sibling = await db.Query<StationStackTable>()
                .FirstOrDefaultAsync(s => s.ProjectId == projectId
                                       && s.FileId == station.FileId
                                       && s.StationNumber == station.StationNumber
                                       && s.LineNumber == station.LineNumber
                                       && s.TransmitterMoment != station.TransmitterMoment,
                                       cancellationToken);
            if (sibling != null)
                allIds.Add(sibling.StationId);
        }

        return allIds.ToList();
    }

    /// <summary>
    /// Expands raw ids to the raw ids used by the sibling stations of the stations built from them.
    /// The original ids stay; the owner station's own UsedRawIds are not added, only its sibling's.
    /// </summary>
    private async Task<List<long>> ResolveSiblingRawIdsAsync(
        IDatabaseService db,
        int projectId,
        IReadOnlyCollection<long> rawIds,
        CancellationToken cancellationToken)
    {
        var rawIdList = rawIds.Distinct().ToList();
        var ownerStations = await LoadOwnerStationsAsync(db, projectId, rawIdList, cancellationToken);
        // When no station uses any of the raw ids, the distinct requested ids are flipped as they
        // are.
        if (ownerStations.Count == 0)
            return rawIdList;

        var allRawIds = new HashSet<long>(rawIds);

        foreach (var station in ownerStations)
        {
            var sibling = await db.Query<StationStackTable>()
                .FirstOrDefaultAsync(s => s.ProjectId == projectId
                                       && s.FileId == station.FileId
                                       && s.StationNumber == station.StationNumber
                                       && s.LineNumber == station.LineNumber
                                       && s.TransmitterMoment != station.TransmitterMoment,
                                       cancellationToken);
            if (sibling != null)
            {
                // A sibling with null UsedRawIds contributes no ids.
                var siblingRawIds = sibling.UsedRawIds ?? new List<long>();
                foreach (var id in siblingRawIds)
                    allRawIds.Add(id);
            }
        }

        return allRawIds.ToList();
    }

    /// <summary>
    /// Adds to impactedStationIds every station stack built from any of the updated raw ids; no
    /// values are changed here.
    /// </summary>
    private async Task ResolveStationImpactsAsync(
        IDatabaseService db,
        int projectId,
        IEnumerable<long> updatedRawIds,
        ISet<long> impactedStationIds,
        CancellationToken cancellationToken)
    {
        var rawIds = updatedRawIds?.Distinct().ToList() ?? new List<long>();
        if (rawIds.Count == 0)
            return;

        var owners = await LoadOwnerStationsAsync(db, projectId, rawIds, cancellationToken);
        foreach (var owner in owners)
            impactedStationIds.Add(owner.StationId);
    }

    /// <summary>
    /// Keeps the first of each target that matches on data id, moment, gate index, UTC timestamp
    /// and source; null targets and negative gate indices are dropped.
    /// </summary>
    private static List<GateMutationTarget> DistinctTargets(IReadOnlyCollection<GateMutationTarget> rawTargets)
    {
        var targets = new List<GateMutationTarget>(rawTargets.Count);
        var seen = new HashSet<(long DataId, MomentType Moment, int GateIndex, long Ticks, SourceType Source)>();
        foreach (var target in rawTargets)
        {
            if (target is null || target.GateIndex < 0)
                continue;

            // Non-default timestamps are converted to UTC, so the same instant given in local and
            // UTC time forms one key; the stored target carries the converted value.
            var ts = target.Timestamp == default ? target.Timestamp : target.Timestamp.ToUniversalTime();
            var key = (target.DataId, target.Moment, target.GateIndex, ts.Ticks, target.Source);
            if (seen.Add(key))
                targets.Add(target with { Timestamp = ts });
        }

        return targets;
    }

    /// <summary>
    /// A null list becomes an empty list; duplicates are removed, keeping first-seen order.
    /// </summary>
    private static List<int> NormalizeLineNumbers(IReadOnlyList<int>? lineNumbers)
        => lineNumbers?.Distinct().ToList() ?? new List<int>();

    /// <summary>
    /// Drops null sections and keeps the first section of each (From, To) pair, so the same range
    /// is not queried twice.
    /// </summary>
    private static List<PlotSection> NormalizeSections(IReadOnlyList<PlotSection>? sections)
    {
        if (sections == null)
            return new List<PlotSection>();
        var result = new List<PlotSection>();
        var seen = new HashSet<(double From, double To)>();
        foreach (var section in sections)
        {
            if (section is null)
                continue;
            if (seen.Add((section.From, section.To)))
                result.Add(section);
        }
        return result;
    }

    /// <summary>
    /// Guards FlipSignBySectionAsync, which works only on station stack rows.
    /// </summary>
    private static void EnsureStationStackSource(SourceType source)
    {
        if (source != SourceType.StationStack)
            throw new NotSupportedException("Section-based gate processing supports station stacks only.");
    }

    /// <summary>
    /// Maps the flag filter to the moment list that drives the per-moment queries. Example: Low |
    /// High gives [Low, High]; a filter with neither flag gives an empty list, and callers return
    /// early.
    /// </summary>
    private static List<MomentType> ResolveMoments(MomentFilter moments)
    {
        var resolved = new List<MomentType>(2);
        if (moments.HasFlag(MomentFilter.Low)) resolved.Add(MomentType.Low);
        if (moments.HasFlag(MomentFilter.High)) resolved.Add(MomentType.High);
        return resolved;
    }

    /// <summary>
    /// Returns the shared empty outcome when nothing was flipped or impacted; otherwise copies the
    /// sets into arrays, whose order follows set enumeration.
    /// </summary>
    private static GateProcessingOutcome BuildOutcome(ISet<long> stationIds, ISet<long> rawDataIds, ISet<MomentType> moments)
    {
        if (stationIds.Count == 0 && rawDataIds.Count == 0)
            return GateProcessingOutcome.Empty;

        return new GateProcessingOutcome(
            stationIds.ToArray(),
            rawDataIds.ToArray(),
            moments.ToArray());
    }
}
