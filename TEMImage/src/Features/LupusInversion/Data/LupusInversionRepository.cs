/*
 * Stores and loads the data of inversion runs in the project database: the survey protocol,
 * station stacks grouped by profile section or line, the run row with its input, output and log
 * blobs, and the per-station models a run produces. A run row is created by
 * InsertInversionRunAsync with an empty input blob and filled once by StoreInversionInputAsync.
 * UpdateStartTimeAsync resets it, and PersistInversionRunResultsAsync completes it.
 * GetAllInversionRunsAsync then derives each run's state from whether output is stored and a
 * finish time is set. Most writes go through db.InTransactionAsync under the name
 * "LupusInversion", while most reads query db directly. Station rows pass through
 * ProjectResolvedStationRows and ToStationStack, which attach the project's EPSG code.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.LupusInversion.Data;

public class LupusInversionRepository : ILupusInversionRepository
{
    /// <summary>
    /// Shared database service behind every query, transaction, blob stream and change subscription
    /// in this class; SubscribeToDatabaseChanged also needs it to implement IDbConnectionHandler.
    /// </summary>
    private IDatabaseService db;
    /// <summary>
    /// Used only by GetAllInversionRunsAsync, which asks it for each run's output path from the run
    /// name and creation time.
    /// </summary>
    private IInversionPaths inversionPaths;
    /// <summary>
    /// Source of the project's plot sections for GetSectionsAsync.
    /// </summary>
    private ISectionService sectionService;
    private readonly ILogger<LupusInversionRepository> logger;

    /// <summary>
    /// Source key passed both when subscribing and when unsubscribing, so the database service can
    /// match the two calls for the same callback.
    /// </summary>
    const string InversionRunSubscriberSource = "InversionRunChanges";


    public LupusInversionRepository(IDatabaseService db, IInversionPaths inversionPaths, ISectionService sectionService, ILogger<LupusInversionRepository> logger)
    {
        this.db = db;
        this.inversionPaths = inversionPaths;
        this.sectionService = sectionService;
        this.logger = logger;
    }

    /// <summary>
    /// Opens a transaction under the same name that every InTransactionAsync call in this class
    /// uses.
    /// </summary>
    public Task<ITransaction> BeginTransactionAsync(CancellationToken ct = default)
    {
        return db.BeginTransactionAsync("LupusInversion", ct);
    }

    public async Task<ICollection<PlotSection>> GetSectionsAsync(long projectId, CancellationToken ct = default)
    {
        // The sequence from the section service is copied into a list, so callers get a
        // materialized collection they can count and index.
        var result = await sectionService.GetProjectSectionsAsync(projectId, default, null, true, true, ct);
        return result.ToList();
    }

    public ICollection<PlotSection> GetSections(long projectId)
    {
        // Blocks the calling thread until the async load finishes; any failure surfaces from Wait
        // wrapped in an AggregateException rather than as the original exception.
        var task = GetSectionsAsync(projectId);
        task.Wait();
        return task.Result;
    }

    /// <summary>
    /// Returns the project's protocol with target currents split by moment, or the query's default
    /// when the project has no protocol row.
    /// </summary>
    public async Task<Protocol> GetProtocolAsync(long projectId, CancellationToken ct = default)
    {
        return await db.InTransactionAsync("LupusInversion",
            async database =>
        {
            // TargetCurrents must hold at least two entries: index 0 becomes the low-moment
            // current and index 1 the high-moment current.
            return await database.Query<ProtocolTable>()
                .Where(p => p.ProjectId == projectId)
                .Select(p => new Protocol
                {
                    InstrumentType = p.InstrumentType,
                    FilterCutOffs = p.FilterCutOffs,
                    GateShapeChannelA = p.GateShapeChannelA,
                    GateShapeChannelB = p.GateShapeChannelB,
                    GateShapeChannelAParameter1 = p.GateShapeChannelAParameter1,
                    GateShapeChannelBParameter1 = p.GateShapeChannelBParameter1,
                    TxXYLength = p.TxXYLength,
                    RxCoilPosition = p.RxCoilPosition,
                    TxCoilPosition = p.TxCoilPosition,
                    TxCoilArea = p.TxCoilArea,
                    LowMomentGateOpenTimes = p.LowMomentGateOpenTimes,
                    LowMomentGateCenterTimes = p.LowMomentGateCenterTimes,
                    LowMomentGateCloseTimes = p.LowMomentGateCloseTimes,
                    LowMomentWaveformTime = p.LowMomentWaveformTime,
                    LowMomentWaveformAmplitude = p.LowMomentWaveformAmplitude,
                    LowMomentPeriodTime = p.LowMomentPeriodTime,
                    HighMomentGateCloseTimes = p.HighMomentGateCloseTimes,
                    HighMomentGateOpenTimes = p.HighMomentGateOpenTimes,
                    HighMomentGateCenterTimes = p.HighMomentGateCenterTimes,
                    HighMomentWaveformTime = p.HighMomentWaveformTime,
                    HighMomentWaveformAmplitude = p.HighMomentWaveformAmplitude,
                    HighMomentPeriodTime = p.HighMomentPeriodTime,
                    HighMomentCurrent = p.TargetCurrents[1],
                    LowMomentCurrent = p.TargetCurrents[0],
                    UniStd = p.UniStd,
                }).FirstOrDefaultAsync(ct);
        });
    }

    /// <summary>
    /// Inserts one station-model row per result inside a single transaction, all tagged with the
    /// given project and inversion id.
    /// </summary>
    public async Task SaveInversionResultAsync(long projectId, long inversionId, IEnumerable<ModelResult> inversionModels, CancellationToken ct = default)
    {
        await db.InTransactionAsync("LupusInversion",
            async database =>
        {

            foreach (var m in inversionModels)
            {
                // A LineId of 0 is stored as null, Position must hold at least three values (X, Y,
                // Z), a null Depths stays null, and Datasets is stored as JSON text that
                // GetModelDataFitAsync later reads back as a list of OutputDataset.
                var sm = new StationModelTable()
                {
                    ProjectId = projectId,
                    InversionId = inversionId,
                    LineId = m.LineId != 0 ? m.LineId : null,
                    StationNumber = m.StationNumber,
                    LineNumber = m.LineNumber,
                    LineProfileCoordinate = m.LineProfileCoordinate,
                    GlobalProfileCoordinate = m.GlobalProfileCoordinate,
                    UtmX = m.Position[0],
                    UtmY = m.Position[1],
                    UtmZ = m.Position[2],
                    UsedStations = m.UsedStationIds,
                    DOI = m.DOI,
                    DataFit = m.DataFit,
                    Resistivities = m.ModelOut.Resistivities.ToList(),
                    Thicknesses = m.ModelOut.Thicknesses.ToList(),
                    Depths = m.ModelOut.Depths?.ToList(),
                    ModelData = JsonSerializer.Serialize(m.Datasets),
                    Time = m.Time
                };
                await database.InsertAsync(sm, ct);
            }
        }, ct);
    }

    /// <summary>
    /// Always yields a non-empty name: a non-positive id or a missing or blank project name becomes
    /// "Project_" plus the id.
    /// </summary>
    public async Task<string> GetProjectNameAsync(long projectId, CancellationToken ct = default)
    {
        if (projectId <= 0)
        {
            // Never hit the database with an invalid ID.
            return $"Project_{projectId}";
        }

        // The transaction argument is ignored; ReadProjectNameAsync queries through db while the
        // transaction is held.
        return await db.InTransactionAsync("LupusInversion",
            _ => ReadProjectNameAsync(projectId, ct),
            ct);
    }

    /// <summary>
    /// Also called directly by GetInversionInputHeadAsync, outside any transaction.
    /// </summary>
    private async Task<string> ReadProjectNameAsync(long projectId, CancellationToken ct)
    {
        var projects = await db.Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Example: project 7 named "  North " gives "North", while a missing row or a
        // whitespace-only name gives "Project_7".
        return string.IsNullOrWhiteSpace(projects?.Name) ? $"Project_{projectId}" : projects.Name.Trim();
    }

    /// <summary>
    /// Insert a new inversion run row with an empty input blob.
    /// The <see cref="InversionRunTable.InversionInput"/> content is written later via <see cref="StoreInversionInputAsync"/>.
    /// </summary>
    public async Task<long> InsertInversionRunAsync(long projectId, string name, DateTime startedAtUtc, CancellationToken ct = default)
    {
        // Returns the id of the new row, which the later input, result and start-time updates use
        // to address it.
        return await db.InTransactionAsync("LupusInversion",
            async database =>
            {
                // The empty input blob is what lets StoreInversionInputAsync recognise the row as
                // still unfilled.
                var inversionRun = new InversionRunTable
                {
                    InversionInput = [],
                    ProjectId = projectId,
                    InversionRunName = name,
                    InversionRunCreateAt = startedAtUtc,
                };
                return await database.InsertAndReturnRowIdAsync(inversionRun);
            });
    }

    /// <summary>
    /// Stores the LupusPy input file on the inversion-run row, unless an input is already stored there.
    /// </summary>
    public async Task StoreInversionInputAsync(long inversionRunId, string inputPath, CancellationToken ct = default)
    {
        // The check runs outside any transaction and only finds the row if its input blob is
        // non-empty; an unknown id also yields no match and falls through to an update that
        // matches nothing.
        var storedInputIds = await db.Query<InversionRunTable>()
            .Where(r => r.InversionRunId == inversionRunId && r.InversionInput.Length > 0)
            .Select(r => r.InversionRunId)
            .ToListAsync(ct);
        // Once a non-empty input is stored it is never overwritten, so repeated calls for the same
        // run are no-ops.
        if (storedInputIds.Count > 0)
        {
            return;
        }

        // Read the file outside the transaction — it can be several MB and the read can
        // block on disk I/O, so we don't want to hold the connection mutex while doing that.
        byte[] inputFile = [];
        // A missing file leaves the blob empty, so the row still counts as unfilled and a later
        // call can store the input.
        if (File.Exists(inputPath))
        {
            inputFile = await File.ReadAllBytesAsync(inputPath, ct);
        }

        // The update matches rows by id only; an unknown id changes no row.
        await db.InTransactionAsync("LupusInversion",
            async database =>
        {
            await database.UpdateAsync<InversionRunTable>(
                i => i.InversionRunId == inversionRunId,
                new
                {
                    InversionInput = inputFile,
                },
                ct);
        }, ct);
    }

    /// <summary>
    /// Persist the finished LupusPy output + log as blobs on the inversion-run row, replacing
    /// whatever was there just before.
    /// </summary>
    public async Task PersistInversionRunResultsAsync(
        long inversionRunId,
        string outputPath,
        string logPath,
        CancellationToken ct = default)
    {
        // Read the files outside the transaction — they can run to several MB each and the read can
        // block on disk I/O, so we don't want to hold the connection mutex while doing that.
        // Instead we only acquire the mutex for the actual SQLite UPDATE that writes the blobs.
        byte[] outputFile = [];
        byte[] logFile = [];

        // A missing output file stores an empty blob; because the finish time is still set,
        // GetAllInversionRunsAsync then reports the run as Failed.
        if (File.Exists(outputPath))
        {
            outputFile = await File.ReadAllBytesAsync(outputPath, ct);
        }

        // A missing log file stores an empty log, for which ReadErrorMessagesAsync yields no error
        // message.
        if (File.Exists(logPath))
        {
            logFile = await File.ReadAllBytesAsync(logPath, ct);
        }

        // The finish time is taken when the update is built, after both files were read.
        await db.InTransactionAsync("LupusInversion",
            async database =>
            {
                await database.UpdateAsync<InversionRunTable>(
                    i => i.InversionRunId == inversionRunId,
                    new
                    {
                        InversionOutput = outputFile,
                        InversionRunFinishedAt = DateTime.UtcNow,
                        InversionLog = logFile,
                    },
                    ct);
            }, ct);
    }

    /// <summary>
    /// Restarts a run: the new start time is set and finish time, output and log are cleared, so
    /// GetAllInversionRunsAsync reports it as not finished again; the stored input is kept.
    /// </summary>
    public async Task UpdateStartTimeAsync(
        long inversionRunId,
        DateTime startTime,
        CancellationToken ct = default)
    {
        await db.InTransactionAsync("LupusInversion",
            async database =>
        {
            await database.UpdateAsync<InversionRunTable>(
                i => i.InversionRunId == inversionRunId,
                new
                {
                    InversionRunFinishedAt = (DateTime?)null,
                    InversionRunCreateAt = startTime,
                    InversionOutput = Array.Empty<byte>(),
                    InversionLog = Array.Empty<byte>(),
                },
                ct);
        }, ct);
    }


    /// <summary>
    /// Returns every station of the project with the project's EPSG code attached.
    /// </summary>
    public async Task<ICollection<StationStack>> GetProjectStations(long projectId, CancellationToken ct = default)
    {
        // Throws InvalidOperationException when the project row does not exist, before any
        // stations are read.
        var epsg = await GetProjectEpsgAsync(projectId, ct);
        var rows = await ProjectResolvedStationRows(db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId))
            .ToListAsync(ct);
        // Sorting happens in memory: by global profile coordinate, then time, then station id as a
        // final tie-break, so the order is stable across calls.
        return rows
            .OrderBy(row => row.GlobalProfileCoordinate)
            .ThenBy(row => row.Time)
            .ThenBy(row => row.StationId)
            .Select(row => ToStationStack(row, epsg))
            .ToList();
    }

    /// <summary>
    /// Accepts either profile sections or lines, never both; sections filter stations by global
    /// profile coordinate, lines are handed to GetLineStationsAsync.
    /// </summary>
    public async Task<ICollection<StationStack>> GetSectionStations(IList<PlotSection> sections, long projectId, CancellationToken ct = default)
    {
        // An empty list throws instead of returning all stations.
        if (sections.Count == 0)
        {
            throw new ArgumentException("sections must contain at least one section");
        }

        var epsg = await GetProjectEpsgAsync(projectId, ct);
        var lineIds = new List<long>();
        var sectionList = new List<PlotSection>();
        PlotSection? previousSection = null;

        // Sorting by From makes touching sections adjacent, so the merge below only has to compare
        // with the last kept section.
        foreach (var section in sections.OrderBy(s => s.From))
        {
            if (section.IsSection)
            {
                // Example: [0, 100) followed by [100, 250) share the boundary 100 and become one
                // bucket [0, 250); [0, 100) followed by [120, 250) stay separate.
                if (previousSection != null && Math.Abs(previousSection.To - section.From) < double.Epsilon)
                {
                    // Consecutive sections are one continuous profile interval; preserve it as one filter bucket.
                    var merged = new PlotSection(previousSection.From, section.To);
                    // Replaces the last bucket, which is the one previousSection points at, with
                    // the widened interval.
                    sectionList[^1] = merged;
                    previousSection = merged;
                }
                else
                {
                    sectionList.Add(section);
                    previousSection = section;
                }
            }
            else
            {
                // A non-section entry is treated as a line and must carry its line id.
                if (!section.LineId.HasValue)
                {
                    throw new ArgumentException("Plot section line must have a line Id");
                }

                lineIds.Add(section.LineId.Value);
            }
        }

        // Mixing the two kinds throws; since every entry lands in one of the two lists, one of
        // them is always non-empty here.
        if (lineIds.Count > 0 && sectionList.Count > 0)
        {
            throw new ArgumentException("Plot sections must be either all sections or all lines");
        }
        if (sectionList.Count > 0)
        {
            // Each bucket is half-open: a station at exactly To is excluded, one at exactly From
            // is included.
            var stations = await ProjectResolvedStationRows(db.Query<StationStackTable>()
                    .Where(s => s.ProjectId == projectId && sectionList.Any(section => section.From <= s.GlobalProfileCoordinate && section.To > s.GlobalProfileCoordinate)))
                .ToListAsync(ct);
            return stations
                .OrderBy(row => row.GlobalProfileCoordinate)
                .ThenBy(row => row.Time)
                .ThenBy(row => row.StationId)
                .Select(row => ToStationStack(row, epsg))
                .ToList();
        }

        // Reached only when every entry was a line; the ids keep the order of the sections sorted
        // by From.
        return await GetLineStationsAsync(lineIds, projectId, epsg, ct);
    }

    /// <summary>
    /// Looks stations up by id across projects; the result keeps the database order and holds each
    /// found station once, while unknown ids are silently dropped.
    /// </summary>
    public async Task<ICollection<StationStack>> GetStationsFromId(IEnumerable<long> stationIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed first so the id list passed to the query holds each id once.
        var ids = stationIds.Distinct().ToList();
        var rows = await ProjectResolvedStationRows(db.Query<StationStackTable>()
                .Where(s => ids.Contains(s.StationId)))
            .ToListAsync(ct);
        var stations = new List<StationStack>(rows.Count);
        foreach (var row in rows)
        {
            // The EPSG code is read per row, one project query each, so stations of different
            // projects each get their own code; a row whose project is missing throws.
            stations.Add(ToStationStack(row, await GetProjectEpsgAsync(row.ProjectId, ct)));
        }
        return stations;
    }

    /// <summary>
    /// Resolves an ordered list of lines into their station stacks (every line of the project
    /// when <paramref name="requestedLineIds"/> is empty, else the requested lines in the given
    /// order). Stations inherit the line ordering from the data set
    /// (<see cref="LineStationTable.OrderIndex"/>), or lie along the line's profile when the line
    /// has no configuration line.
    /// </summary>
    private async Task<ICollection<StationStack>> GetLineStationsAsync(IReadOnlyCollection<long> requestedLineIds, long projectId, int epsg, CancellationToken ct)
    {
        // Line 0 means "unassigned" — those points can never form a line, so they are excluded.
        var lines = (await db.Query<LineTable>()
                .Where(line => line.ProjectId == projectId && line.LineNumber != 0)
                .ToListAsync(ct))
            .ToDictionary(line => line.LineId);

        // Which configuration line each project line is a data set of, if any.
        var configLineIds = lines.Values.Where(line => line.ConfigLineId.HasValue).Select(line => line.ConfigLineId!.Value).ToArray();
        // Membership rows are grouped per configuration line, so every project line pointing at
        // the same configuration line gets the same station order.
        var lineMemberships = (await db.Query<LineStationTable>()
                .Where(membership => configLineIds.Contains(membership.ConfigLineId))
                .ToListAsync(ct))
            .GroupBy(membership => membership.ConfigLineId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // All project stations are loaded once and then indexed by id, so each line resolves its
        // stations in memory.
        var resolvedStations = await ProjectResolvedStationRows(db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId))
            .ToListAsync(ct);
        // Station ids must be unique here, as ToDictionary throws on a duplicate key.
        var stationsById = resolvedStations.ToDictionary(row => row.StationId);

        // With no requested ids, every line of the project is returned in ascending line id order.
        if (requestedLineIds.Count == 0)
        {
            // Each line's own stations, in the order the points were collected on the line.
            return lines.Keys.Order()
                .SelectMany(id => LineStationStacks(lines[id]))
                .ToList();
        }

        // Resolve every requested line before returning anything, so an unknown id fails early.
        var created = new List<StationStack>();
        // Requested ids are processed in the given order; an id listed twice appends that line's
        // stations twice.
        foreach (var lineId in requestedLineIds)
        {
            // Ids of unknown lines, and of lines with line number 0 which were filtered out above,
            // throw here.
            if (!lines.TryGetValue(lineId, out var line))
            {
                throw new ArgumentOutOfRangeException(nameof(requestedLineIds), lineId, $"Project {projectId} has no line with id {lineId}");
            }

            created.AddRange(LineStationStacks(line));
        }

        return created;

        // Stations of a line in the line's collection order; stations missing from the project are skipped.
        IEnumerable<StationStackTable> LineStations(LineTable line)
        {
            // A line without a config line id, or whose config line has no membership rows, yields
            // its own stations along its profile.
            if (!line.ConfigLineId.HasValue || !lineMemberships.TryGetValue(line.ConfigLineId.Value, out var memberships))
            {
                // Without memberships the stations are ordered by line profile coordinate, falling
                // back to the global one when the line coordinate is null, then by time and
                // station id.
                return resolvedStations.Where(row => row.LineId == line.LineId)
                    .OrderBy(row => row.LineProfileCoordinate ?? row.GlobalProfileCoordinate).ThenBy(row => row.Time).ThenBy(row => row.StationId);
            }

            // Membership rows whose station id is not among the project's stations map to null and
            // are dropped, so the line keeps only stations that exist.
            return memberships.OrderBy(membership => membership.OrderIndex)
                .Select(membership => stationsById.GetValueOrDefault(membership.StationId))
                .Where(station => station != null)
                .Cast<StationStackTable>();
        }

        // Every station of the line, its line id and line number replaced by the line's own values.
        IEnumerable<StationStack> LineStationStacks(LineTable line) =>
            LineStations(line).Select(row => LupusInversionRepository.ToStationStack(
                row,
                epsg,
                lineIdOverride: line.LineId,
                lineNumberOverride: line.LineNumber));
    }

    /// <summary>
    /// Loads the project's station rows for the given station ids in chunks, keyed by station id.
    /// </summary>
    private async Task<Dictionary<long, StationStackTable>> LoadStationRowsByIdsAsync(long projectId, IEnumerable<long> stationIds, CancellationToken ct)
    {
        // Splitting the ids into chunks of 500 keeps the id list sent with each query bounded;
        // 1,200 ids take three queries of 500, 500 and 200.
        const int chunkSize = 500;
        var rows = new Dictionary<long, StationStackTable>();
        // Distinct runs before chunking, so no id is queried twice across chunks.
        foreach (var chunk in stationIds.Distinct().Chunk(chunkSize))
        {
            var ids = chunk.ToList();
            var chunkRows = await ProjectResolvedStationRows(db.Query<StationStackTable>()
                    .Where(row => row.ProjectId == projectId && ids.Contains(row.StationId)))
                .ToListAsync(ct);
            foreach (var row in chunkRows)
            {
                // Assignment by key rather than Add means a repeated id would overwrite instead of
                // throwing.
                rows[row.StationId] = row;
            }
        }

        return rows;
    }

    /// <summary>
    /// Projects the station-stack columns into fresh station-stack rows.
    /// </summary>
    private static IQueryable<StationStackTable> ProjectResolvedStationRows(IQueryable<StationStackTable> query)
    {
        // Builds fresh rows holding only the listed columns; any other column of StationStackTable
        // stays at its default on the returned rows.
        return query.Select(row => new StationStackTable
        {
            StationId = row.StationId,
            FileId = row.FileId,
            StationNumber = row.StationNumber,
            LineNumber = row.LineNumber,
            TransmitterMoment = row.TransmitterMoment,
            TransmitterOn = row.TransmitterOn,
            ReceiverChannel = row.ReceiverChannel,
            TxCurrent = row.TxCurrent,
            Time = row.Time,
            Latitude = row.Latitude,
            Longitude = row.Longitude,
            Altitude = row.Altitude,
            Elevation = row.Elevation,
            UtmX = row.UtmX,
            UtmY = row.UtmY,
            UtmZ = row.UtmZ,
            DigitalElevation = row.DigitalElevation,
            RxTxDistance = row.RxTxDistance,
            LineProfileCoordinate = row.LineProfileCoordinate,
            GlobalProfileCoordinate = row.GlobalProfileCoordinate,
            ProjectId = row.ProjectId,
            LineId = row.LineId,
            dBdt = row.dBdt,
            Std = row.Std,
            UsedRawIds = row.UsedRawIds,
            UsedPoints = row.UsedPoints,
            Filtered = row.Filtered,
        });
    }

    /// <summary>
    /// Optional overrides replace the row's line id, line number, line profile coordinate or
    /// station number; a null override keeps the row's own value.
    /// </summary>
    private static StationStack ToStationStack(StationStackTable row, int epsg,
        long? lineIdOverride = null, int? lineNumberOverride = null, double? lineProfileCoordinateOverride = null, int? stationNumberOverride = null)
    {
        // GetLineStationsAsync uses the line overrides so stations reached through a shared
        // configuration line report the line being resolved rather than the line they were
        // recorded on.
        return new StationStack
        {
            StationId = row.StationId,
            FileId = row.FileId,
            StationNumber = stationNumberOverride ?? row.StationNumber,
            LineNumber = lineNumberOverride ?? row.LineNumber,
            LineId = lineIdOverride ?? row.LineId,
            LineProfileCoordinate = lineProfileCoordinateOverride ?? row.LineProfileCoordinate,
            GlobalProfileCoordinate = row.GlobalProfileCoordinate,
            Latitude = row.Latitude,
            Longitude = row.Longitude,
            Elevation = row.Altitude,
            TransmitterMoment = row.TransmitterMoment,
            ReceiverChannel = row.ReceiverChannel,
            Filtered = row.Filtered,
            dBdt = row.dBdt,
            Std = row.Std,
            UtmX = row.UtmX,
            UtmY = row.UtmY,
            UtmZ = row.Elevation,
            RxTxDistance = row.RxTxDistance,
            EPSG = epsg,
            Time = row.Time,
            UsedPoints = row.UsedPoints
        };
    }

    public async Task<IReadOnlyList<InversionRun>> GetAllInversionRunsAsync(CancellationToken ct = default)
    {
        // The overview query projects only the scalar columns, so no input, output or log blob is
        // loaded for the listing; runs come sorted by SortOrder, newest first within equal values.
        var all = await db.Query<InversionRunTable>()
            .OrderBy(p => p.SortOrder)
            .ThenByDescending(r => r.InversionRunCreateAt)
            .Select(r => new
            {
                r.InversionRunId,
                r.ProjectId,
                r.InversionRunName,
                r.InversionRunCreateAt,
                r.InversionRunFinishedAt,
                r.SortOrder
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // With no runs, the queries below are skipped and an empty array is returned.
        if (all.Count == 0)
        {
            return Array.Empty<InversionRun>();
        }

        // Runs with a stored output blob count as succeeded, finished runs without one as failed,
        // and unfinished runs are still under way; only their ids are fetched, so the output
        // blobs stay out of the overview query.
        var withOutput = await db.Query<InversionRunTable>()
            .Where(r => r.InversionOutput.Length > 0)
            .Select(r => r.InversionRunId)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // A set makes the per-run output check a constant-time lookup.
        var withOutputSet = new HashSet<long>(withOutput);

        // Only the failed runs need the log with error message.
        var failedIds = all
            .Where(r => !withOutputSet.Contains(r.InversionRunId))
            .Select(r => r.InversionRunId)
            .ToList();

        var errorMessages = await ReadErrorMessagesAsync(failedIds, ct).ConfigureAwait(false);
        // All project names are read in one query and indexed by id for the loop below.
        var projectName = await db.Query<ProjectsTable>()
            .Select(p => new { p.ProjectId, p.Name })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The lookup further down uses the indexer, so a run whose project row is missing makes
        // the listing throw KeyNotFoundException.
        var projectNamebyId = projectName.ToDictionary(p => p.ProjectId, p => p.Name);

        var result = new List<InversionRun>(all.Count);
        foreach (var r in all)
        {
            // The path is computed from run name and creation time, whether or not a file exists
            // there; the run folder is its directory, or empty when there is none.
            var outputPath = inversionPaths.GetOutputPath(r.InversionRunName, r.InversionRunCreateAt);

            // State example: output stored gives Finished; no output and no finish time gives
            // None; no output but a finish time gives Failed. MaximumIterations opens each run's
            // input blob, one read per run.
            var info = new InversionRun
            {
                InversionId = r.InversionRunId,
                ProjectId = r.ProjectId,
                ProjectName = projectNamebyId[r.ProjectId],
                InversionName = r.InversionRunName,
                StartTime = r.InversionRunCreateAt,
                FinishedAt = r.InversionRunFinishedAt,
                State = withOutputSet.Contains(r.InversionRunId) ? InversionRunState.Finished
                    : r.InversionRunFinishedAt is null ? InversionRunState.None : InversionRunState.Failed,
                OutputFilePath = outputPath,
                RunFolderPath = Path.GetDirectoryName(outputPath) ?? string.Empty,
                MaximumIterations = await ReadMaximumIterationsAsync(r.InversionRunId, ct).ConfigureAwait(false),
                ErrorMessage = errorMessages.GetValueOrDefault(r.InversionRunId),
                SortOrder = r.SortOrder
            };

            result.Add(info);
        }

        return result;
    }

    /// <summary>
    /// Returns an entry per failed id found in the table; the value is null when the log is empty
    /// or has no usable line.
    /// </summary>
    private async Task<Dictionary<long, string>> ReadErrorMessagesAsync(List<long> failedIds, CancellationToken ct)
    {
        if (failedIds.Count == 0)
        {
            return new Dictionary<long, string>();
        }

        // Only the log blobs of the given ids are loaded, not those of successful runs.
        var logRows = await db.Query<InversionRunTable>()
            .Where(r => failedIds.Contains(r.InversionRunId))
            .Select(r => new { r.InversionRunId, r.InversionLog })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return logRows.ToDictionary(
            r => r.InversionRunId,
            r => r.InversionLog is { Length: > 0 }
                ? ExtractErrorFromLogBytes(r.InversionLog)
                : null);
    }

    /// <summary>
    /// Falls back to 30 iterations when the stored input has no settings or its head is not valid
    /// JSON; other exceptions from opening or reading the blob still propagate.
    /// </summary>
    private async Task<int> ReadMaximumIterationsAsync(long inversionRunId, CancellationToken ct)
    {
        try
        {
            await using var input = await db.OpenBlobReadAsync<InversionRunTable>(
                r => r.InversionInput,
                inversionRunId,
                ct);
            // Only the head of the input stream is read, so large inputs are not parsed in full.
            var (settings, _ ) = await LupusInputStreamReader.ReadHeadAsync(input, ct);
            return settings?.MaximumIterations ?? 30;
        }
        catch (JsonException)
        {
            return 30;
        }
    }

    /// <summary>
    /// Return all inversion runs names for database uniqueness comparison
    /// </summary>
    public async Task<IReadOnlyList<string>> GetInversionRunNamesAsync(CancellationToken ct = default)
    {
        return await db.Query<InversionRunTable>()
          .Select(r=>r.InversionRunName).ToListAsync(ct);
    }

    /// <summary>Renames an inversion run if its trimmed name is not already used by another inversion run.</summary>
    /// <returns><see langword="true"/> if a row was updated; otherwise <see langword="false"/>.</returns>
    public async Task<bool> RenameInversionRunAsync(long inversionRunId, string newName, CancellationToken ct = default)
    {
        // A null, empty or whitespace-only name is rejected without touching the database.
        if (string.IsNullOrWhiteSpace(newName))
        {
            return false;
        }

        var trimmedName = newName.Trim();
        // Names are compared after trimming, so "Run A " and "Run A" count as the same name.
        var otherWithSameName = await db.Query<InversionRunTable>()
            .FirstOrDefaultAsync(r => r.InversionRunName == trimmedName, ct);
        // The run itself may already hold the name, so renaming a run to its current name still
        // proceeds to the update.
        if (otherWithSameName != null && otherWithSameName.InversionRunId != inversionRunId)
        {
            logger.LogDebug(
                "Not renaming inversion run {InversionRunId}: inversion run {OtherInversionRunId} already has that name",
                inversionRunId,
                otherWithSameName.InversionRunId);
            return false;
        }

        // The update runs directly on db, not inside InTransactionAsync, and its count tells
        // whether the run existed.
        var updated = await db.UpdateAsync<InversionRunTable>(
            r => r.InversionRunId == inversionRunId,
            new { InversionRunName = trimmedName },
            ct);
        if (updated > 0)
        {
            logger.LogInformation(
                "Renamed inversion run {InversionRunId} to {InversionName}",
                inversionRunId,
                trimmedName);
        }
        else
        {
            logger.LogWarning(
                "Inversion run {InversionRunId} was not renamed: no such run in the database",
                inversionRunId);
        }

        // False for an unknown run id; true also when the name was unchanged but the row was
        // matched.
        return updated > 0;
    }

    // The first non-empty line of the log is taken as the error message, capped at 240 characters.
    private static string? ExtractErrorFromLogBytes(byte[] logBytes)
    {
        try
        {
            // Any decoding or splitting failure lands in the catch and yields null, so a damaged
            // log never breaks the run listing.
            var text = System.Text.Encoding.UTF8.GetString(logBytes);
            // Splitting on both CR and LF with empty entries removed handles Windows and Unix line
            // endings alike.
            var firstLine = text
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim();
            if (string.IsNullOrWhiteSpace(firstLine))
            {
                return null;
            }

            // Example: a 300-character line becomes its first 237 characters plus "...", 240 in
            // total; a line of exactly 240 is kept whole.
            return firstLine.Length > 240 ? firstLine[..237] + "..." : firstLine;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the settings record at the head of the stored InversionInput blob.
    /// Returns <see langword="null"/> when the run does not exist or the stored input cannot be parsed.
    /// </summary>
    public async Task<LupusSettings?> GetInversionSettingsAsync(
        long inversionRunId,
        CancellationToken ct = default)
    {
        // Existence is checked first, so an unknown run returns null before any blob stream is
        // opened.
        var row = await db.Query<InversionRunTable>()
            .Where(r => r.InversionRunId == inversionRunId)
            .Select(r => new { r.InversionRunId })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (row is null)
        {
            return null;
        }

        try
        {
            // Only JsonException is caught; errors from opening the blob stream propagate to the
            // caller.
            await using var input = await db.OpenBlobReadAsync<InversionRunTable>(
                r => r.InversionInput,
                inversionRunId,
                ct).ConfigureAwait(false);
            var (settings, _ ) = await LupusInputStreamReader.ReadHeadAsync(input, ct).ConfigureAwait(false);
            return settings;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns run name, project name and the parsed settings and position from the head of the
    /// stored input, or null when the run does not exist.
    /// </summary>
    public async Task<InversionInputHead> GetInversionInputHeadAsync(
      long inversionRunId,
    CancellationToken ct = default)
    {
        var row = await db.Query<InversionRunTable>()
            .Where(r => r.InversionRunId == inversionRunId)
            .Select(r => new { r.InversionRunName, r.ProjectId })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (row is null)
        {
            return null;
        }

        // The project name falls back to "Project_" plus the id when the project row is missing or
        // unnamed.
        var projectName = await ReadProjectNameAsync(row.ProjectId, ct);
        try
        {
            await using var input = await db.OpenBlobReadAsync<InversionRunTable>(
                r => r.InversionInput,
                inversionRunId,
                ct).ConfigureAwait(false);

            // The returned position comes from the stream reader together with the settings and is
            // passed on unchanged.
            var (settings, position) = await LupusInputStreamReader.ReadHeadAsync(input, ct);
            return new InversionInputHead(row.InversionRunName, projectName, settings, position);
        }
        catch (JsonException ex)
        {
            // A malformed input is logged and still yields a head with the run and project names,
            // settings and position left null.
            logger.LogWarning(
                "Could not read the stored input of inversion run {InversionRunId}: {ErrorMessage}",
                inversionRunId,
                ex.Message);
            return new InversionInputHead(row.InversionRunName, projectName, null, null);
        }
    }

    /// <summary>
    /// No existence check precedes the blob open, so an unknown run id surfaces whatever
    /// OpenBlobReadAsync does for a missing row.
    /// </summary>
    public async Task<IReadOnlySet<MomentType>> GetInputMomentsAsync(long inversionRunId, CancellationToken ct = default)
    {
        await using var input = await db.OpenBlobReadAsync<InversionRunTable>(
            r => r.InversionInput,
            inversionRunId,
            ct);
        return await LupusInputStreamReader.ReadMomentsAsync(input, ct);
    }

    public async Task<InversionRunInfo?> GetInversionRunByIdAsync(long inversionRunId, CancellationToken ct = default)
    {
        // The projection includes both the input and log blobs, so this read loads them in full;
        // null when no run has that id.
        return await db.Query<InversionRunTable>()
            .Select(r => new InversionRunInfo(r.InversionRunId, r.ProjectId, r.InversionRunName, r.InversionRunCreateAt,
                r.InversionInput,r.InversionLog, r.InversionRunFinishedAt))
            .FirstOrDefaultAsync(r => r.InversionRunId == inversionRunId, ct);
    }

    /// <summary>
    /// Reads just the LupusPy log blob for an inversion run.
    /// Returns an empty array if the row has no persisted log yet.
    /// </summary>
    public async Task<byte[]> GetInversionLogAsync(long inversionRunId, CancellationToken ct = default)
    {
        var row = await db.Query<InversionRunTable>()
            .Where(r => r.InversionRunId == inversionRunId)
            .Select(r => new { r.InversionLog })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // A missing run and a null log both give an empty array, never null.
        return row?.InversionLog ?? [];
    }

    public async Task<int> GetModelCountForInversionAsync(long inversionRunId, CancellationToken ct = default)
    {
        // Counts the station-model rows that SaveInversionResultAsync inserted for the run.
        return await db.Query<StationModelTable>()
          .CountAsync(m => m.InversionId == inversionRunId, ct);
    }

    /// <summary>
    /// Returns the stored data fit of a model together with its datasets, deserialized from the
    /// <see cref="StationModelTable.ModelData"/> column (serialized when the results are saved as a
    /// list of <see cref="OutputDataset"/>). Returns <see langword="null"/> when no row
    /// exists, or when the stored payload is empty or cannot be deserialized.
    /// </summary>
    public async Task<ModelDataFit?> GetModelDataFitAsync(long modelId, CancellationToken ct = default)
    {
        // The whole model row is loaded, including resistivities and thicknesses, though only id,
        // data fit and ModelData are used.
        var row = await db.Query<StationModelTable>()
          .Where(m => m.ModelId == modelId)
          .FirstOrDefaultAsync(ct);
        if (row is null || string.IsNullOrWhiteSpace(row.ModelData))
        {
            return null;
        }

        List<OutputDataset>? datasets;
        try
        {
            // Reverses the JSON serialization done in SaveInversionResultAsync.
            datasets = JsonSerializer.Deserialize<List<OutputDataset>>(row.ModelData);
        }
        catch (JsonException ex)
        {
            logger.LogWarning(
                "Failed to deserialize ModelData for model {ModelId}; no data fit will be shown: {ErrorMessage}",
                modelId,
                ex.Message);
            return null;
        }

        // JSON "null" deserializes to null and "[]" to an empty list; both return null like a
        // missing row.
        if (datasets is null || datasets.Count == 0)
        {
            return null;
        }

        return new ModelDataFit(row.ModelId, row.DataFit, datasets);
    }

    /// <summary>
    /// Registers a wrapped handler on the run table and returns a disposable that removes exactly
    /// that wrapper.
    /// </summary>
    public IDisposable SubscribeToInversionRunChanges(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);

        // The wrapper is kept in a local so the same delegate instance is passed to both subscribe
        // and unsubscribe; a throwing handler is only logged and does not reach the database
        // service.
        Action callback = () =>
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "An inversion-run change subscriber threw");
            }
        };

        db.SubscribeToChanges<InversionRunTable>(InversionRunSubscriberSource, callback, SubscriptionPriority.Default);

        // Disposing unsubscribes; a failure there is logged at debug level and not rethrown.
        return new DisposableAction(() =>
        {
            try
            {
                db.UnsubscribeToChanges<InversionRunTable>(InversionRunSubscriberSource, callback);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Unsubscribing from inversion-run changes failed");
            }
        });
    }

    /// <summary>
    /// Subscribes to database-switch events of
    /// <see cref="IDbConnectionHandler.OnDatabasePathChanged"/>.
    /// The handler receives the new database connection string.
    /// </summary>
    public IDisposable SubscribeToDatabaseChanged(Action<string> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);

        // Throws at subscribe time rather than silently never calling the handler.
        if (db is not IDbConnectionHandler connectionHandler)
        {
            throw new InvalidOperationException(
                $"The database service ({db.GetType().Name}) does not implement {nameof(IDbConnectionHandler)}, "
                + "so database-change notifications cannot be delivered.");
        }

        // The local function is converted to a delegate on both += and -=; the two are equal
        // because they share method and target, so removal finds the registered handler.
        void Callback(string connectionString)
        {
            try
            {
                handler(connectionString);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "A database-changed subscriber threw");
            }
        }

        // The event is raised by the connection handler, possibly on whatever thread switches the
        // database.
        connectionHandler.OnDatabasePathChanged += Callback;

        return new DisposableAction(() =>
        {
            try
            {
                connectionHandler.OnDatabasePathChanged -= Callback;
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Unsubscribing from database changes failed");
            }
        });
    }

    /// <summary>
    /// Returns each model's id, coordinates and station labels with the project's EPSG code, or an
    /// empty list for an unknown run.
    /// </summary>
    public async Task<IReadOnlyList<ModelCoordinate>> GetModelCoordinatesForInversionAsync(
        long inversionRunId,
        CancellationToken ct = default)
    {
        var inversionRun = await db.Query<InversionRunTable>()
            .Where(r => r.InversionRunId == inversionRunId)
            .Select(r => new { r.ProjectId })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (inversionRun == null)
        {
            return [];
        }

        // Throws InvalidOperationException when the run exists but its project row does not.
        var epsg = await GetProjectEpsgAsync(inversionRun.ProjectId, ct);

        // Only the coordinate columns are read from the database; the EPSG code is attached in
        // memory afterwards.
        return (await db.Query<StationModelTable>()
                .Where(m => m.InversionId == inversionRunId)
              .Select(m => new
              {
                  m.ModelId,
                  m.InversionId,
                  m.UtmX,
                  m.UtmY,
                  m.UtmZ,
                  m.LineNumber,
                  m.StationNumber
              })
              .ToListAsync(ct))
            .Select(m => new ModelCoordinate(
                m.ModelId,
                m.InversionId,
                m.UtmX,
                m.UtmY,
                m.UtmZ,
                m.LineNumber,
                m.StationNumber,
                epsg))
            .ToList();
    }

    public async Task DeleteInversionRunAsync(long inversionRunId, CancellationToken ct = default)
    {
        // Deletes by id inside a transaction; an unknown id deletes nothing and does not throw.
        await db.InTransactionAsync("LupusInversion",
            async database =>
        {
            await database.DeleteAsync<InversionRunTable>(
                r => r.InversionRunId == inversionRunId,
                ct);
        });
    }

    /// <summary>
    /// Deletes multiple inversion runs in one transaction.
    /// </summary>
    public async Task DeleteInversionRunsAsync(
        IReadOnlyList<long> inversionRunIds,
        CancellationToken ct = default)
    {
        // An empty list returns before a transaction is opened.
        if (inversionRunIds.Count == 0)
        {
            return;
        }

        // All deletes share one transaction; the token is not passed to InTransactionAsync but is
        // checked before each delete.
        await db.InTransactionAsync(
            "LupusInversion",
            async database =>
        {
            foreach (var inversionRunId in inversionRunIds)
            {
                ct.ThrowIfCancellationRequested();
                await database.DeleteAsync<InversionRunTable>(
                    r => r.InversionRunId == inversionRunId,
                    ct);
            }
        });
    }

    /// <summary>
    /// Gets EPSG defined for project
    /// </summary>
    private async Task<int> GetProjectEpsgAsync(long projectId, CancellationToken ct)
    {
        // Loads the project row and returns its EPSG code; a missing project throws instead of
        // returning a default code.
        var project = await db.Query<ProjectsTable>()
            .FirstOrDefaultAsync(candidate => candidate.ProjectId == projectId, ct)
            .ConfigureAwait(false);
        return project?.EPSG ?? throw new InvalidOperationException($"Project {projectId} does not exist.");
    }

    /// <summary>
    /// Resolves the inversion-run project for one run.
    /// </summary>
    public async Task<long> GetProjectIdAsync(
        long inversionRunId,
        CancellationToken ct = default)
    {
        // An unknown run id yields 0, the default for long, rather than throwing.
        return await db.Query<InversionRunTable>()
            .Where(r => r.InversionRunId == inversionRunId)
            .Select(r => r.ProjectId)
            .FirstOrDefaultAsync(ct);
    }
}
