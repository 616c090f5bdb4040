/*
 * Reads project settings and raw points for stacking, and writes a file's station stack rows. Most
 * public methods fall back to DefaultSource when given no source and run their queries inside
 * _db.InTransactionAsync. Every station write goes through PersistStationsForFileAsync, which
 * picks one of four persistence modes. Before any write that is not append-only, it can read the
 * manual enable/disable flags from the stored rows and attach them to the rebuilt stations that
 * share the most raw points, so those flags survive restacking. The synchronize mode also keeps
 * station ids and shifts station numbers in the project's other files. Uni-Std values are cached
 * per project until the connection handler reports a close or a path change.
 */
using System.Runtime.CompilerServices;
using TEMImage.Features.DataStacking.Domain.Entities;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Features.DataStacking.Domain.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataStacking.Data.Repositories;

public partial class StationStackingRepository : IStationStackingRepository
{
    /// <summary>
    /// Only these two bits are carried over from stored rows. Every other filter reason on a gate
    /// comes from the freshly stacked station, while a user's enable or disable flag is kept.
    /// </summary>
    private const FilteringReason ManualFlagMask =
        FilteringReason.ManualEnable | FilteringReason.ManualDisable;

    private readonly ILogger<StationStackingRepository>? _logger;
    private readonly IDatabaseService _db;
    /// <summary>
    /// Transaction source label used whenever a caller passes a null or empty source.
    /// </summary>
    private const string DefaultSource = "DataStacking";

    // Uni-Std per project. Uni-Std is set per survey project and doesn't change at runtime,
    // so lookups hit this cache instead of querying the database every time. The cache is
    // cleared whenever the database connection closes or the database path changes.
    private readonly Dictionary<long, double> _uniStdCache = new();
    /// <summary>
    /// Every read, write and clear of _uniStdCache takes a lock on this object.
    /// </summary>
    private readonly object _uniStdCacheLock = new();

    public StationStackingRepository(IDatabaseService db, ILogger<StationStackingRepository>? logger = null)
    {
        _logger = logger;
        _db = db;

        // Only a service that also implements IDbConnectionHandler provides the close and
        // path-change events. With any other service, cached Uni-Std values stay for the life of
        // this repository.
        if (db is IDbConnectionHandler connectionHandler)
        {
            connectionHandler.OnDatabaseClosed += ClearUniStdCache;
            // The new path argument is ignored; any path change drops every cached project.
            connectionHandler.OnDatabasePathChanged += _ => ClearUniStdCache();
        }
    }

    private void ClearUniStdCache()
    {
        lock (_uniStdCacheLock)
        {
            _uniStdCache.Clear();
        }
    }

    /// <summary>
    /// Reads the instrument type from the project's protocol row. When the project has no protocol
    /// row, FirstOrDefaultAsync yields the enum's default value.
    /// </summary>
    public Task<InstrumentType> GetInstrumentTypeAsync(long projectId, string? source = null, CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        return _db.InTransactionAsync(source, db =>
            db.Query<ProtocolTable>()
                .Where(p => p.ProjectId == projectId)
                .Select(p => p.InstrumentType)
                .FirstOrDefaultAsync(ct), ct);
    }

    public async Task<double> GetUniStdAsync(long projectId, string? source = null, CancellationToken ct = default)
    {
        // The lock is released before the database await. Two concurrent misses for one project
        // both query, and the later store simply overwrites the same key.
        lock (_uniStdCacheLock)
        {
            if (_uniStdCache.TryGetValue(projectId, out var cached))
            {
                return cached;
            }
        }

        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        // A project with no protocol row yields 0 here, and that 0 is cached like any other value.
        var unistd = await _db.InTransactionAsync(source, db =>
            db.Query<ProtocolTable>()
                .Where(p => p.ProjectId == projectId)
                .Select(p => p.UniStd)
                .FirstOrDefaultAsync(ct), ct);

        lock (_uniStdCacheLock)
        {
            _uniStdCache[projectId] = unistd;
        }
        return unistd;
    }

    public Task<IStackingSettings?> GetStoredStackingSettingsAsync(
        long projectId,
        string? source = null,
        CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;

        return _db.InTransactionAsync<IStackingSettings?>(source, async db =>
        {
            // Reads the stored processing-settings JSON for the project and returns only its
            // stacking part.
            var json = await db.Query<ProjectsTable>()
                .Where(p => p.ProjectId == projectId)
                .Select(p => p.ProcessingSettings)
                .FirstOrDefaultAsync(ct);

            // JSON that cannot be parsed is logged and reported as "no stored settings" (null), so
            // the caller falls back rather than failing.
            try
            {
                return ProcessingSettingsSerializer.Deserialize(json)?.Stacking;
            }
            catch (JsonException ex)
            {
                _logger?.LogWarning(ex, "The processing settings stored on project {ProjectId} cannot be read", projectId);
                return null;
            }
        }, ct);
    }
    
    /// <summary>
    /// Returns 0, the default long, when no file has this id.
    /// </summary>
    public Task<long> GetProjectIdAsync(long fileId, string? source = null, CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        return _db.InTransactionAsync(source, db =>
            db.Query<STBFileTable>()
                .Where(file => file.FileId == fileId)
                .Select(file => file.ProjectId)
                .FirstOrDefaultAsync(ct), ct);
    }
    
    /// <summary>
    /// Two lookups in one transaction: file to project, then project to EPSG. An unknown file gives
    /// project 0, and the result is 0 when no project matches.
    /// </summary>
    public Task<int> GetFileEPSG(long fileId, string? source = null, CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        return _db.InTransactionAsync(source, async db =>
        {
            var project = await db.Query<STBFileTable>()
                .Where(file => file.FileId == fileId)
                .Select(file => file.ProjectId)
                .FirstOrDefaultAsync(ct);
            
            return await db.Query<ProjectsTable>()
                .Where(p => p.ProjectId == project)
                .Select(p => p.EPSG)
                .FirstOrDefaultAsync(ct);
        }, ct);
    }

    /// <summary>
    /// Collects line number, station number and time of every stored stack in the project, leaving
    /// out the rows of excludeFileId.
    /// </summary>
    public Task<IReadOnlyList<StationNumberSeedPoint>> GetStationNumberSeedPointsAsync(long projectId, long excludeFileId, string? source = null, CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        return _db.InTransactionAsync<IReadOnlyList<StationNumberSeedPoint>>(source, async db =>
        {
            // The query projects only the three needed columns; they are turned into
            // StationNumberSeedPoint values after materialization.
            var rows = await db.Query<StationStackTable>()
                .Where(stack => stack.ProjectId == projectId && stack.FileId != excludeFileId)
                .Select(stack => new
                {
                    stack.LineNumber,
                    stack.StationNumber,
                    stack.Time
                })
                .ToListAsync(ct);

            return rows
                .Select(row => new StationNumberSeedPoint(row.LineNumber, row.StationNumber, row.Time))
                .ToList();
        }, ct);
    }

    public Task SetFileStationCoordinatesAsync(IReadOnlyList<FileStationCoordinate> coordinates, string? source = null, CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;

        return _db.InTransactionAsync(source, async db =>
        {
            // Every stack row of a file gets the same two coordinates. If the list names a FileId
            // twice, the later entry's values are the ones left.
            foreach (var coordinate in coordinates)
            {
                var fileId = coordinate.FileId;
                await db.UpdateAsync<StationStackTable>(
                    row => row.FileId == fileId,
                    new
                    {
                        LineProfileCoordinate = coordinate.LineProfileCoordinate,
                        GlobalProfileCoordinate = coordinate.GlobalProfileCoordinate
                    },
                    ct);
            }
        }, ct);
    }
    
    /// <summary>
    /// Maps each LineId of the project to its LineNumber; Dictionary.Add throws if two rows share a
    /// LineId.
    /// </summary>
    public Task<Dictionary<long, int>> GetLineIdMappingAsync(long projectId, string? source = null, CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        return _db.InTransactionAsync(source, async db =>
        {
            var result = new Dictionary<long, int>();
            var lines = await db.Query<LineTable>().Where(line => line.ProjectId == projectId).ToListAsync(ct);
            foreach (var line in lines)
            {
                result.Add(line.LineId, line.LineNumber);
            }
            return result;
        }, ct);
    }

    /// <summary>
    /// Looks up the line and station number recorded on the file row itself, not on its stacks.
    /// </summary>
    public Task<(int LineNumber, int StationNumber)> GetLineAndStationAsync(long fileId, string? source = null, CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        return _db.InTransactionAsync(source, async db =>
        {
            var record = await db.Query<STBFileTable>()
                .Where(record => record.FileId == fileId)
                .Select(record => new
                {
                    record.LineNumber,
                    record.StationNumber
                })
                .FirstOrDefaultAsync(ct);

            // A missing value is returned as the -1 "not provided" sentinel the callers test for.
            return (record?.LineNumber ?? -1, record?.StationNumber ?? -1);
        }, ct);
    }

    public Task SaveStationsForFileAsync(
        IEnumerable<StationStackingData> stations,
        long fileId,
        string? source = null,
        bool removeExistingStations = true,
        CancellationToken ct = default,
        bool preserveManualStationFilters = true,
        bool preserveStationIds = false)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;

        // Materialized once so the sequence is enumerated only here, not again inside the
        // transaction.
        var stationList = stations.ToList();

        // Mode choice: removeExistingStations false gives AppendOnly whatever preserveStationIds
        // is. True with preserveStationIds gives SynchronizeFile, which keeps ids. True without it
        // gives ReplaceEntireFile, which deletes then inserts.
        var mode = !removeExistingStations
            ? StationPersistenceMode.AppendOnly
            : preserveStationIds
                ? StationPersistenceMode.SynchronizeFile
                : StationPersistenceMode.ReplaceEntireFile;

        return PersistStationsForFileAsync(source, fileId, stationList, mode, ct, preserveManualStationFilters);
    }

    public async Task ReplaceStationsAsync(
        IEnumerable<StationStackingData> stations,
        string? source = null,
        bool overwriteExistingStations = true,
        CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        var stationList = stations.ToList();
        // An empty input writes nothing and touches no stored rows.
        if (stationList.Count == 0)
        {
            return;
        }

        // Rejected before any write: station rows are matched and grouped by FileId, so an unset
        // id cannot select rows.
        if (stationList.Any(s => s.FileId <= 0))
        {
            throw new ArgumentException("Station stacks must include a valid FileId to replace rows selectively.",
                nameof(stations));
        }

        var mode = overwriteExistingStations
            ? StationPersistenceMode.OverwriteExistingStations
            : StationPersistenceMode.AppendOnly;

        // Each file's stations are persisted by a separate PersistStationsForFileAsync call, one
        // file after another.
        foreach (var fileGroup in stationList.GroupBy(s => s.FileId))
        {
            await PersistStationsForFileAsync(
                source,
                fileGroup.Key,
                fileGroup.ToList(),
                mode,
                ct);
        }
    }

    private Task PersistStationsForFileAsync(
        string source,
        long fileId,
        List<StationStackingData> stationList,
        StationPersistenceMode mode,
        CancellationToken ct,
        bool preserveManualStationFilters = true)
    {
        // Order inside the transaction matters. Manual flags are read from the stored rows first,
        // because ReplaceEntireFile deletes those rows next and SynchronizeFile rewrites them.
        return _db.InTransactionAsync(source, async db =>
        {
            var manualOverrides = new Dictionary<StationManualKey, List<FilteringReason>>();
            // AppendOnly, or preserveManualStationFilters false, leaves the dictionary empty. Each
            // lookup below then yields null, and rows carry only the station's own filter reasons.
            if (mode != StationPersistenceMode.AppendOnly && preserveManualStationFilters)
            {
                manualOverrides = await LoadManualOverridesAsync(db, fileId, stationList, ct);
            }

            if (mode == StationPersistenceMode.ReplaceEntireFile)
            {
                await RemoveStationsForFileAsync(db, fileId, ct);
            }

            // SynchronizeFile does its own matching, inserts and deletes, and renumbers other
            // files, so the generic insert/update paths below are skipped.
            if (mode == StationPersistenceMode.SynchronizeFile)
            {
                await SynchronizeFileAsync(db, fileId, stationList, manualOverrides, ct);
                return;
            }

            // After ReplaceEntireFile has deleted the rows, an empty list leaves the file with no
            // stations at all.
            if (stationList.Count == 0)
            {
                return;
            }

            // Reached by ReplaceEntireFile and AppendOnly. All rows go to the database in one
            // InsertAsync batch.
            if (mode != StationPersistenceMode.OverwriteExistingStations)
            {
                var rows = stationList.Select(station =>
                {
                    manualOverrides.TryGetValue(CreateManualKey(station), out var overrides);
                    return MapToTableRow(fileId, station, overrides);
                });

                await db.InsertAsync(rows, ct);
                return;
            }

            // OverwriteExistingStations matches rows by file, station number, line, moment and
            // channel. Only the listed stack columns are updated, so coordinates, time and current
            // of a stored row stay as they were. A station with no matching row (updated == 0) is
            // inserted.
            foreach (var station in stationList)
            {
                manualOverrides.TryGetValue(CreateManualKey(station), out var overrides);
                var row = MapToTableRow(fileId, station, overrides);
                var updated = await db.UpdateAsync<StationStackTable>(
                    r => r.FileId == fileId &&
                         r.StationNumber == station.StationNumber &&
                         r.LineNumber == station.LineNumber &&
                         r.TransmitterMoment == station.TransmitterMoment &&
                         r.ReceiverChannel == station.ReceiverChannel,
                    new
                    {
                        row.dBdt,
                        row.Std,
                        row.UsedPoints,
                        row.UsedRawIds,
                        row.Filtered
                    },
                    ct);

                if (updated == 0)
                {
                    await db.InsertAndReturnRowIdAsync(row, ct);
                }
            }
        }, ct);
    }

    /// <summary>
    /// Rewrites a file's stations in place: a rebuilt station keeps the id of the stored row with
    /// its line, station number, moment and channel, unmatched stations are added, stored rows
    /// that no rebuilt station matches are removed, and the stations of the project's other files
    /// are renumbered by the change on each line.
    /// </summary>
    private static async Task SynchronizeFileAsync(
        IDatabaseService db,
        long fileId,
        List<StationStackingData> stationList,
        Dictionary<StationManualKey, List<FilteringReason>> manualOverrides,
        CancellationToken ct)
    {
        // Snapshot of the file's rows before any change. RenumberLaterFilesAsync later uses it to
        // find each line's previous highest station number.
        var previousRows = await db.Query<StationStackTable>()
            .Where(row => row.FileId == fileId)
            .ToListAsync(ct);
        // A separate copy, so matched rows can be removed from it while previousRows stays whole.
        var unmatchedRows = new List<StationStackTable>(previousRows);

        foreach (var station in stationList)
        {
            manualOverrides.TryGetValue(CreateManualKey(station), out var overrides);
            var row = MapToTableRow(fileId, station, overrides);
            // The first unmatched row wins and is removed below. Two rebuilt stations with the
            // same key therefore take two distinct stored rows, and a third with that key is
            // inserted.
            var index = unmatchedRows.FindIndex(r =>
                r.LineNumber == station.LineNumber &&
                r.StationNumber == station.StationNumber &&
                r.TransmitterMoment == station.TransmitterMoment &&
                r.ReceiverChannel == station.ReceiverChannel);
            if (index < 0)
            {
                await db.InsertAndReturnRowIdAsync(row, ct);
                continue;
            }

            // Copying the stored StationId makes UpdateAsync overwrite that row with all of the
            // new values while keeping its id.
            row.StationId = unmatchedRows[index].StationId;
            unmatchedRows.RemoveAt(index);
            await db.UpdateAsync(row, ct);
        }

        // Rows still unmatched have no rebuilt counterpart and are deleted.
        foreach (var row in unmatchedRows)
        {
            await db.DeleteAsync(row, ct);
        }

        await RenumberLaterFilesAsync(db, fileId, previousRows, stationList, ct);
    }

    /// <summary>
    /// Shifts the station numbers of the project's other files on each line of the given
    /// stations by the change in that line's highest station number, for every station
    /// numbered above the previous highest one.
    /// </summary>
    private static async Task RenumberLaterFilesAsync(
        IDatabaseService db,
        long fileId,
        List<StationStackTable> previousRows,
        List<StationStackingData> stations,
        CancellationToken ct)
    {
        var previousMaxByLine = previousRows
            .GroupBy(row => row.LineNumber)
            .ToDictionary(group => group.Key, group => group.Max(row => row.StationNumber));

        // Lines present only in previousRows, with no rebuilt station, are not renumbered.
        var stationsByLine = stations.GroupBy(station => station.LineNumber);
        foreach (var group in stationsByLine)
        {
            var lineNumber = group.Key;
            var maxNew = group.Max(station => station.StationNumber);

            // A line new to this file uses its lowest new number minus one. New stations 5..7 give
            // previousMax 4 and shift 3, so other files' stations above 4 move up by 3.
            var previousMax = previousMaxByLine.TryGetValue(lineNumber, out var prevMax)
                ? prevMax
                : group.Min(station => station.StationNumber) - 1;
            var shift = maxNew - previousMax;
            if (shift == 0)
            {
                continue;
            }

            // The project is taken from the group's first station and limits the renumbering to
            // that project.
            var projectId = group.First().ProjectId;
            var records = await db.Query<StationStackTable>()
                .Where(row => row.ProjectId == projectId &&
                              row.FileId != fileId &&
                              row.LineNumber == lineNumber &&
                              row.StationNumber > previousMax)
                .Select(row => new { row.StationId, row.StationNumber })
                .ToListAsync(ct);

            if (records.Count == 0)
            {
                continue;
            }

            // Batch update keyed by StationId that writes only StationNumber. Each value array is
            // the row's id followed by its shifted number.
            await db.UpdateManyByKeyAsync<StationStackTable>(
                "StationId",
                ["StationNumber"],
                records.Select(row => new object[] { row.StationId, row.StationNumber + shift }),
                ct);
        }
    }

    public async Task<IReadOnlyList<FilteredRawPoint>> GetFilteredRawPointsAsync(long fileId, CancellationToken ct = default)
    {
        // This overload reads through _db directly rather than inside InTransactionAsync, and
        // throws when the file is missing.
        var file = await _db.Query<STBFileTable>()
            .FirstOrDefaultAsync(s => s.FileId == fileId, ct);
        
        if (file is null)
            throw new Exception($"File with id {fileId} not found in database");
        
        // Checks whether the project has any lines at all. With none, every raw point of the file
        // is returned whatever its LineId.
        var anyLines = _db.Query<LineTable>().Any(l => l.ProjectId == file.ProjectId);
        
        // Points come back ordered by RawDataId.
        var filteredRawPoints = (await _db.Query<RawDataTable>()
            .Where(data => data.FileId == fileId)
            .OrderBy(data => data.RawDataId)
            .ToListAsync(ct))
            .Select(MapRawDataToFilteredRawPoint)
            .ToList();

        if (!anyLines)
        {
            return filteredRawPoints;
        }

        // When the project has lines, points without a line assignment are normally dropped from
        // stacking.
        var assigned = filteredRawPoints.Where(p => p.LineId is not null).ToList();

        // A file with no line-assigned point would otherwise lose all its stations, so it is
        // stacked with its unassigned points instead.
        if (assigned.Count == 0 && filteredRawPoints.Count > 0)
        {
            _logger?.LogWarning(
                "File {FileId} has no line-assigned raw points; stacking it unassigned rather than discarding its stations",
                fileId);
            return filteredRawPoints;
        }

        return assigned;
    }

    public async Task<IReadOnlyList<FilteredRawPoint>> GetFilteredRawPointsAsync(IEnumerable<long> rawDataIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed before the query. Ids with no raw row simply produce no point,
        // and the result is ordered by RawDataId, not by input order.
        var ids = rawDataIds.Distinct().ToList();
        return (await _db.Query<RawDataTable>()
            .Where(data => ids.Contains(data.RawDataId))
            .OrderBy(data => data.RawDataId)
            .ToListAsync(ct))
            .Select(MapRawDataToFilteredRawPoint)
            .ToList();
    }

    public Task<IReadOnlyList<StationRawContribution>> GetStationContributionsAsync(long stationId, string? source = null, CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;

        return _db.InTransactionAsync<IReadOnlyList<StationRawContribution>>(source, async db =>
        {
            // Expands one stored stack into one contribution per raw id it used. Each contribution
            // repeats the stack's id, file, project, line, station, moment and channel.
            var row = await db.Query<StationStackTable>()
                .FirstOrDefaultAsync(s => s.StationId == stationId, ct);

            // An unknown station id, or a stack with no recorded raw ids, yields an empty array.
            if (row?.UsedRawIds == null || row.UsedRawIds.Count == 0)
            {
                return Array.Empty<StationRawContribution>();
            }

            return row.UsedRawIds.Select(rawId => new StationRawContribution(
                row.StationId,
                rawId,
                row.FileId,
                row.ProjectId,
                row.LineId,
                row.StationNumber,
                row.LineNumber,
                row.TransmitterMoment,
                row.ReceiverChannel))
                .ToList();
        }, ct);
    }

    public Task<StationStackingData?> GetStationAsync(long stationId, string? source = null, CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        return _db.InTransactionAsync(source, async db =>
        {
            // Returns null when no stack row has this id.
            var row = await db.Query<StationStackTable>().FirstOrDefaultAsync(s => s.StationId == stationId, ct);
            return row is null ? null : MapToStationStackingData(row);
        }, ct);
    }

    public Task<IReadOnlyDictionary<long, StationStackingData>> GetStationsAsync(
        IReadOnlyCollection<long> stationIds,
        string? source = null,
        CancellationToken ct = default)
    {
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;

        return _db.InTransactionAsync<IReadOnlyDictionary<long, StationStackingData>>(source, async db =>
        {
            // An empty id set returns early without querying. Ids with no row are simply absent
            // from the dictionary.
            if (stationIds.Count == 0)
            {
                return new Dictionary<long, StationStackingData>();
            }

            var rows = await db.Query<StationStackTable>()
                .Where(s => stationIds.Contains(s.StationId))
                .ToListAsync(ct);

            return rows.ToDictionary(row => row.StationId, MapToStationStackingData);
        }, ct);
    }

    /// <summary>
    /// Positional mapping of a raw row onto FilteredRawPoint; the last constructor argument is
    /// always passed null.
    /// </summary>
    private static FilteredRawPoint MapRawDataToFilteredRawPoint(RawDataTable data)
        => new(
            data.ReceiverChannel,
            data.TransmitterMoment,
            data.LineId,
            data.RawDataId,
            data.ProjectId,
            data.dBdt,
            data.Std,
            data.GpsLatitude,
            data.GpsLongitude,
            data.GpsAltitude,
            data.UtmX,
            data.UtmY,
            data.UtmZ,
            data.RxTxDistance,
            data.AuxiliaryDevice1Data,
            data.AuxiliaryDevice2Data,
            data.LineProfileCoordinate,
            data.GlobalProfileCoordinate,
            data.UtmTime,
            data.TxCurrent,
            data.Filtered,
            null
        );
    
    
    /// <summary>
    /// TotalRawMeasurements is the sum of the per-gate used counts: UsedPoints [3,4,4] gives 11,
    /// and null gives 0. EPSG is always 0 here; GetFileEPSG reads the project's code.
    /// </summary>
    private static StationStackingData MapToStationStackingData(StationStackTable row)
        => new()
        {
            ProjectId = row.ProjectId,
            LineId = row.LineId,
            FileId = row.FileId,
            StationNumber = row.StationNumber,
            LineNumber = row.LineNumber,
            TransmitterMoment = row.TransmitterMoment,
            ReceiverChannel = row.ReceiverChannel,
            TxCurrent = row.TxCurrent,
            Latitude = row.Latitude,
            Longitude = row.Longitude,
            Altitude = row.Altitude,
            UtmX = row.UtmX,
            UtmY = row.UtmY,
            UtmZ = row.UtmZ,
            RxTxDistance = row.RxTxDistance,
            LineProfileCoordinate = row.LineProfileCoordinate,
            GlobalProfileCoordinate = row.GlobalProfileCoordinate,
            TotalRawMeasurements = row.UsedPoints?.Sum() ?? 0,
            UsedGates = row.UsedPoints ?? [],
            Average = row.dBdt,
            Std = row.Std,
            RawDataIds = row.UsedRawIds,
            StationDatetime = row.Time,
            EPSG = 0,
            FilterReasons = row.Filtered
        };

    private static StationStackTable MapToTableRow(long fileId, StationStackingData station,
        List<FilteringReason>? manualOverrides)
    {
        // The stored filter list always has one entry per averaged gate (station.Average.Count).
        // It is either the station's reasons padded or trimmed to that length with stored manual
        // flags merged in, or a fresh list holding only those manual flags.
        var filtered = station.FilterReasons is not null
            ? WithManualOverrides(CloneFilterReasons(station.FilterReasons, station.Average.Count), manualOverrides)
            : CreateFilteredList(station.Average.Count, manualOverrides);

        // Raw ids are deduplicated before storing, so UsedRawIds holds each raw point once.
        var distinctUsedRawIds = station.RawDataIds?.Distinct().ToList() ?? [];

        return new StationStackTable
        {
            ProjectId = station.ProjectId,
            LineId = station.LineId,
            FileId = fileId,
            TransmitterMoment = station.TransmitterMoment,
            ReceiverChannel = station.ReceiverChannel,
            StationNumber = station.StationNumber,
            LineNumber = station.LineNumber,
            TxCurrent = station.TxCurrent,
            Latitude = station.Latitude,
            Longitude = station.Longitude,
            Altitude = station.Altitude,
            UtmX = station.UtmX,
            UtmY = station.UtmY,
            UtmZ = station.UtmZ,
            RxTxDistance = station.RxTxDistance,
            dBdt = station.Average,
            Std = station.Std,
            UsedRawIds = distinctUsedRawIds,
            Time = station.StationDatetime,
            UsedPoints = station.UsedGates,
            LineProfileCoordinate = station.LineProfileCoordinate,
            GlobalProfileCoordinate = station.GlobalProfileCoordinate,
            Filtered = filtered,
        };
    }

    private static List<FilteringReason> CreateFilteredList(int gateCount, List<FilteringReason>? manualOverrides)
    {
        // The new array holds default zero values, one per gate, so gates without a stored manual
        // flag carry no filter reason.
        var filtered = new List<FilteringReason>(new FilteringReason[gateCount]);

        if (manualOverrides is null || manualOverrides.Count == 0)
        {
            return filtered;
        }

        // Only gates present in both lists are touched. A gate with both manual bits stored keeps
        // both here, and every non-manual bit is left out.
        var length = Math.Min(gateCount, manualOverrides.Count);
        for (var gate = 0; gate < length; gate++)
        {
            var manual = manualOverrides[gate] & ManualFlagMask;
            if (manual == 0) continue;
            filtered[gate] = manual;
        }

        return filtered;
    }

    /// <summary>
    /// Changes the given list in place and returns it; MapToTableRow passes it a fresh clone.
    /// </summary>
    private static List<FilteringReason> WithManualOverrides(
        List<FilteringReason> filtered,
        List<FilteringReason>? manualOverrides)
    {
        if (manualOverrides is null || manualOverrides.Count == 0)
        {
            return filtered;
        }

        var length = Math.Min(filtered.Count, manualOverrides.Count);
        for (var gate = 0; gate < length; gate++)
        {
            // When both manual bits were stored, enable is kept. A gate with no stored manual bit
            // keeps its current value, including any manual bits the rebuilt station already had.
            var manual = manualOverrides[gate] & ManualFlagMask;
            if (manual == ManualFlagMask)
            {
                manual = FilteringReason.ManualEnable;
            }

            if (manual == 0)
            {
                continue;
            }

            // Replaces only the gate's manual bits and keeps its other filter reasons.
            filtered[gate] = (filtered[gate] & ~ManualFlagMask) | manual;
        }

        return filtered;
    }

    /// <summary>
    /// Fits the list to the gate count: 2 entries with gateCount 4 gain two None entries, and 5
    /// entries with gateCount 3 keep their first three.
    /// </summary>
    private static List<FilteringReason> CloneFilterReasons(IReadOnlyList<FilteringReason> source, int gateCount)
    {
        var copy = new List<FilteringReason>(source);
        while (copy.Count < gateCount)
        {
            copy.Add(FilteringReason.None);
        }

        if (copy.Count > gateCount)
        {
            copy.RemoveRange(gateCount, copy.Count - gateCount);
        }

        return copy;
    }

    /// <summary>
    /// Deletes every stack row of the file.
    /// </summary>
    private static Task RemoveStationsForFileAsync(IDatabaseService db, long fileId, CancellationToken ct) =>
        db.DeleteAsync<StationStackTable>(row => row.FileId == fileId, ct);
    
    /// <summary>
    /// A station is identified by the set of raw points it used plus moment and channel, not by its
    /// number. Two stations built from the same raw points therefore share a key even if they were
    /// renumbered.
    /// </summary>
    private static StationManualKey CreateManualKey(StationStackingData station)
        => new(CreateRawDataSignature(station.RawDataIds), station.TransmitterMoment, station.ReceiverChannel);

    private static string CreateRawDataSignature(IEnumerable<long>? rawDataIds)
    {
        if (rawDataIds is null)
        {
            return string.Empty;
        }

        // Sorted distinct ids joined with commas: [7,3,7,5] becomes "3,5,7", so order and repeats
        // in the input don't change the key.
        var distinct = rawDataIds.Distinct().OrderBy(rawDataId => rawDataId);
        return string.Join(',', distinct);
    }
    
    private readonly record struct StationManualKey(
        string RawDataSignature,
        MomentType Moment,
        ChannelType Channel);

    /// <summary>
    /// Manual flags from one stored row, together with the raw ids, moment and channel used to find
    /// its rebuilt station.
    /// </summary>
    private sealed record ManualStationOverride(
        HashSet<long> RawDataIds,
        MomentType Moment,
        ChannelType Channel,
        List<FilteringReason> FilterReasons);

    private static async Task<Dictionary<StationManualKey, List<FilteringReason>>> LoadManualOverridesAsync(
        IDatabaseService db,
        long fileId,
        IReadOnlyList<StationStackingData> rebuiltStations,
        CancellationToken ct)
    {
        // Reads only the columns needed to match manual flags to rebuilt stations.
        var query = db.Query<StationStackTable>()
            .Where(r => r.FileId == fileId)
            .Select(r => new
            {
                r.UsedRawIds,
                r.TransmitterMoment,
                r.ReceiverChannel,
                r.Filtered
            });

        // Uses the async extension on the SQLite provider and a synchronous ToList on any other.
        var storedStations = IsSQLiteProvider(query.Provider)
            ? await query.ToListAsync(ct)
            : query.ToList();

        var manualOverrides = new List<ManualStationOverride>(storedStations.Count);
        foreach (var station in storedStations)
        {
            // Stored rows without any manual flag are skipped and never take part in matching.
            var overrides = ExtractManualOverrides(station.Filtered);
            if (overrides is null)
                continue;

            manualOverrides.Add(new ManualStationOverride(
                station.UsedRawIds.Distinct().ToHashSet(),
                station.TransmitterMoment,
                station.ReceiverChannel,
                overrides));
        }

        return MatchManualOverrides(rebuiltStations, manualOverrides);
    }

    /// <summary>
    /// Each stored override is offered to rebuilt stations with the same moment and channel that
    /// share at least one raw id and whose key is not yet claimed. The station sharing the most ids
    /// takes the flags. Example: override ids {1,2,3}, station A {1,2} and station B {3,4} give
    /// overlaps 2 and 1, so A gets the flags. A {1} and B {3} tie, so neither does.
    /// </summary>
    private static Dictionary<StationManualKey, List<FilteringReason>> MatchManualOverrides(
        IReadOnlyList<StationStackingData> rebuiltStations,
        IReadOnlyList<ManualStationOverride> manualOverrides)
    {
        var matches = new Dictionary<StationManualKey, List<FilteringReason>>();
        // Overrides are handled in stored-row order, and a key claimed by an earlier override is
        // no longer a candidate for later ones.
        foreach (var manualOverride in manualOverrides)
        {
            var overlaps = rebuiltStations
                .Where(station => station.TransmitterMoment == manualOverride.Moment &&
                                  station.ReceiverChannel == manualOverride.Channel)
                .Select(station => new
                {
                    Key = CreateManualKey(station),
                    Overlap = station.RawDataIds.Distinct().Intersect(manualOverride.RawDataIds).Count()
                })
                .Where(candidate => candidate.Overlap > 0 && !matches.ContainsKey(candidate.Key))
                .ToList();

            if (overlaps.Count == 0)
            {
                continue;
            }

            var greatestOverlap = overlaps.Max(candidate => candidate.Overlap);
            var bestMatches = overlaps.Where(candidate => candidate.Overlap == greatestOverlap).ToList();
            if (bestMatches.Count != 1)
            {
                continue;
            }

            matches[bestMatches[0].Key] = manualOverride.FilterReasons;
        }

        return matches;
    }

    /// <summary>
    /// Keeps only the manual bits of each gate, with zero elsewhere, at the same length. It returns
    /// null for an empty list or one with no manual bit.
    /// </summary>
    private static List<FilteringReason>? ExtractManualOverrides(IReadOnlyList<FilteringReason>? filtered)
    {
        if (filtered is null || filtered.Count == 0)
        {
            return null;
        }

        var hasManual = false;
        var result = new List<FilteringReason>(filtered.Count);
        for (var i = 0; i < filtered.Count; i++)
        {
            var manual = filtered[i] & ManualFlagMask;
            result.Add(manual);
            if (manual != 0)
            {
                hasManual = true;
            }
        }

        return hasManual ? result : null;
    }

    /// <summary>
    /// True when the query runs on the SQLite LINQ provider, which supports the async
    /// extensions; queries of other providers are materialized synchronously.
    /// </summary>
    private static bool IsSQLiteProvider(IQueryProvider provider)
    {
        var providerType = provider.GetType();
        return providerType.IsGenericType &&
               providerType.GetGenericTypeDefinition() == typeof(SQLiteProvider<>);
    }

    /// <summary>
    /// SynchronizeFile keeps row ids, ReplaceEntireFile deletes then inserts,
    /// OverwriteExistingStations updates by key or inserts, and AppendOnly inserts without reading
    /// or touching stored rows.
    /// </summary>
    private enum StationPersistenceMode
    {
        SynchronizeFile,
        ReplaceEntireFile,
        OverwriteExistingStations,
        AppendOnly
    }
}
