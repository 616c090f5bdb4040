using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Data.Services
{
    /// <summary>
    /// Save the File data in the Repository
    /// </summary>
    /// <param name="database">stores the file data in the database</param>
    public class FileAndDataRepository(IDatabaseService database) : IFileAndRawDataRepository
    {
        #region Private properties

        IDatabaseService _database = database;
        private string _defaultSource = "FileImport";

        #endregion

        #region Database transactions

        /// <summary>
        /// Starts a database transaction. If save fails, all inserted data will be rolled back.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>A Transaction to be used with a using in the call-service.</returns>
        public Task<ITransaction> BeginTransactionAsync(CancellationToken ct = default)
            => _database.BeginTransactionAsync(_defaultSource, ct);

        /// <summary>
        /// Inserts a Project with ProjectName.
        /// The ProjectName is a string passed from the FileHandler.
        /// There is only one set ProjectName per STB file, but may be more OBS files per STB files.
        /// </summary>
        /// <param name="projectName">The ProjectName set in the STB-file.</param>
        /// <param name="ct">Cancellation token if required.</param>
        /// <returns>0 if the Table could not be created, otherwise the ProjectId.</returns>
        public async Task<long> CreateProject(string projectName, CancellationToken ct = default)
        {
            return await _database.InTransactionAsync(_defaultSource, async db =>
            {
                return await db.InsertAndReturnRowIdAsync(new ProjectsTable { CreatedAt = DateTime.UtcNow, Name = projectName, IsChecked = true }, ct);
            });
        }

        public async Task<long> InsertLine(string projectName, CancellationToken ct = default)
        {
            return await _database.InTransactionAsync(_defaultSource, async db =>
            {
                return await _database.InsertAndReturnRowIdAsync(new ProjectsTable { CreatedAt = DateTime.UtcNow, Name = projectName, IsChecked = true }, ct);
            });
        }

        public async Task<bool> FileHashExists(string hash, long projectId, CancellationToken ct = default)
        {
            // Duplicate files are found by hash within one project only. The same file may be
            // imported into another project.
            return await _database.Query<STBFileTable>().CountAsync(stb => stb.FileHash == hash && stb.ProjectId == projectId, ct) > 0;
        }

        #endregion

        public async Task<IReadOnlyList<int>> GetStationNumbersOnLineAsync(
        long projectId, int lineNumber, CancellationToken ct = default)
        {
            var stationNumbers = await _database.Query<STBFileTable>()
                .Where(stb => stb.ProjectId == projectId && stb.LineNumber == lineNumber)
                .Select(row => new { row.StationNumber })
                .ToListAsync(ct);

            // Stations with a null station number are left out, so the list can be shorter than
            // the number of matching files.
            return stationNumbers
                .Where(row => row.StationNumber.HasValue)
                .Select(row => row.StationNumber!.Value)
                .ToList();
        }

        public async Task<long> InsertStbAsync(StbFile file, CancellationToken ct = default)
        {
            return await _database.InTransactionAsync(_defaultSource, async db =>
            {
                return await _database.InsertAndReturnRowIdAsync(new STBFileTable
                {
                    FileName = file.FileName,
                    ImportedAt = DateTime.UtcNow,
                    ProjectId = file.ProjectId,
                    FileContents = file.FileContents,
                    FileHash = file.Hash,
                    Heading = file.Heading,
                    Latitude = file.Latitude,
                    Longitude = file.Longitude,
                    LineNumber = file.LineNumber,
                    StationNumber = file.StationNumber,
                    ProjectName = file.ProjectName,
                    Notes = file.Notes
                }, ct);
            });
        }

        /// <summary>
        /// Stores the resolved EPSG in the database Projects table
        /// </summary>
        public async Task UpdateProjectWithEPSGAsync(long projectId, int epsg, CancellationToken ct = default)
        {
            await _database.InTransactionAsync(_defaultSource, async db =>
            {
                await db.UpdateAsync<ProjectsTable>
                    (f => f.ProjectId == projectId,
                     new { EPSG = epsg },
                     ct);
            }, ct);
        }

        /// <summary>
        /// Gets the EPSG from the database for a specific Project
        /// </summary>
        public async Task<int?> GetProjectEPSGAsync(long projectId, CancellationToken ct = default)
        {
            var result = await _database.Query<ProjectsTable>()
                .Where(p => p.ProjectId == projectId)
                .Select(p => new { p.EPSG })
                .FirstOrDefaultAsync(ct);

            // An EPSG of 0 is treated as not set and returned as null, just like a missing
            // project.
            return result is { EPSG: 0 } ? null : result?.EPSG;
        }

        /// <summary>
        /// Determines whether any protocol files exist for the specified project.
        /// </summary>
        /// <param name="projectId">The unique identifier of the project to check for associated protocol files.</param>
        /// <param name="ct">A cancellation token that can be used to cancel the operation.</param>
        /// <returns>true if one or more protocol files exist for the specified project; otherwise, false.</returns>
        public async Task<bool> ProtocolExists(long projectId, CancellationToken ct = default)
        {
            return await _database.InTransactionAsync<bool>(_defaultSource, async db =>
            {
                var protocols = await _database.Query<ProtocolTable>().Where(protocol => protocol.ProjectId == projectId).ToListAsync(ct);

                return protocols.Any();
            });
        }

        /// <summary>
        /// Gets whether the newly calculated hash of the protocol file & the protocol hash in the database are the same
        /// </summary>
        public async Task<bool> ProtocolHashMatches(string hash, long projectId, CancellationToken ct = default)
        {
            return await _database.InTransactionAsync<bool>(_defaultSource, async db =>
            {
                var protocol = await _database.Query<ProtocolTable>().Where(protocol => protocol.ProjectId == projectId).FirstOrDefaultAsync(ct);

                return protocol?.ProtocolHash == hash;
            });
        }

        /// <summary>
        /// Returns the target currents from the protocol file
        /// </summary>
        public async Task<List<double>> GetTargetCurrents(long projectId, CancellationToken ct = default)
        {
            return await _database.InTransactionAsync<List<double>>(_defaultSource, async db =>
            {
                var protocol = await _database.Query<ProtocolTable>().Where(protocol => protocol.ProjectId == projectId).FirstOrDefaultAsync(ct);

                return protocol.TargetCurrents;
            });
        }

        /// <summary>
        /// Inserts protocol data into the database for a given project.
        /// </summary>
        public async Task InsertProtocol(ProtocolFile protocol, double barWidth, CancellationToken ct = default)
        {
            await _database.InTransactionAsync(_defaultSource, async db =>
            {
                // TxCoilArea is the X length times the Y length of the loop, for example 40 × 40 =
                // 1600. Positions take three components and the loop lengths take two.
                var row = new ProtocolTable
                {
                    ProjectId = protocol.ProjectId,
                    ProtocolHash = protocol.ProtocolHash,
                    ImportedAt = DateTime.UtcNow,
                    InstrumentType = Enum.Parse<InstrumentType>(protocol.InstrumentInfo.InstrumentType),
                    HighMomentGateOpenTimes = protocol.ProcessedGateTimes.HM_ChA_OpenTime.Select(g => (g + protocol.InstrumentInfo.HM_GateTimeShift) / 1e6).ToList(),
                    HighMomentGateCenterTimes = protocol.ProcessedGateTimes.HM_ChA_CenterTime.Select(g => (g + protocol.InstrumentInfo.HM_GateTimeShift) / 1e6).ToList(),
                    HighMomentGateCloseTimes = protocol.ProcessedGateTimes.HM_ChA_CloseTime.Select(g => (g + protocol.InstrumentInfo.HM_GateTimeShift) / 1e6).ToList(),
                    LowMomentGateOpenTimes = protocol.ProcessedGateTimes.LM_ChA_OpenTime.Select(g => (g + protocol.InstrumentInfo.LM_GateTimeShift) / 1e6).ToList(),
                    LowMomentGateCenterTimes = protocol.ProcessedGateTimes.LM_ChA_CenterTime.Select(g => (g + protocol.InstrumentInfo.LM_GateTimeShift) / 1e6).ToList(),
                    LowMomentGateCloseTimes = protocol.ProcessedGateTimes.LM_ChA_CloseTime.Select(g => (g + protocol.InstrumentInfo.LM_GateTimeShift) / 1e6).ToList(),
                    UniStd = protocol.Processing.UniStd,
                    LMCalibrationFactor = protocol.InstrumentInfo.LM_DataFactor,
                    LMGateTimeShift = protocol.InstrumentInfo.LM_GateTimeShift,
                    HMCalibrationFactor = protocol.InstrumentInfo.HM_DataFactor,
                    HMGateTimeShift = protocol.InstrumentInfo.HM_GateTimeShift,
                    TxCoilArea = protocol.RxTxSpecs.TxLoop_XYLength[0] * protocol.RxTxSpecs.TxLoop_XYLength[1],
                    TxLoopTurns = protocol.RxTxSpecs.TxLoop_NTurns,
                    TargetCurrents = [protocol.RxTxSpecs.LM_Tx_TargetCurrent, protocol.RxTxSpecs.HM_Tx_TargetCurrent],
                    FilterCutOffs = protocol.RxTxSpecs.LPFilter_1order,
                    RxCoilPosition = Enumerable.Range(0, 3).Select(i => protocol.RxTxSpecs.RxCoil_XYZPos[i]).ToArray(),
                    TxCoilPosition = Enumerable.Range(0, 3).Select(i => protocol.RxTxSpecs.TxLoop_XYZPos[i]).ToArray(),
                    Gps0Position = Enumerable.Range(0, 3).Select(i => protocol.Aux.GPS0_XYZPos[i]).ToArray(),
                    TxXYLength = Enumerable.Range(0, 2).Select(i => protocol.RxTxSpecs.TxLoop_XYLength[i]).ToArray(),
                    GateShapeChannelA = protocol.Tapering.ChA_WinFunc,
                    GateShapeChannelAParameter1 = protocol.Tapering.ChA_WinFuncPar1,
                    GateShapeChannelB = protocol.Tapering.ChB_WinFunc,
                    GateShapeChannelBParameter1 = protocol.Tapering.ChB_WinFuncPar1,
                    HighMomentPeriodTime = (double)protocol.Timing.HM_PeriodTime / 1e6,
                    LowMomentPeriodTime = (double)protocol.Timing.LM_PeriodTime / 1e6,
                    // Corrected high moment waveform amplitudes and times from CorrectWaveform method
                    HighMomentWaveformAmplitude = CorrectWaveform(protocol.RxTxSpecs.HM_Waveform_Time, protocol.RxTxSpecs.HM_Waveform_Amplitude, protocol.Timing.HM_OnTime).Amplitudes,
                    HighMomentWaveformTime = CorrectWaveform(protocol.RxTxSpecs.HM_Waveform_Time, protocol.RxTxSpecs.HM_Waveform_Amplitude, protocol.Timing.HM_OnTime).Times,
                    // Corrected low moment waveform amplitudes and times from CorrectWaveform method
                    LowMomentWaveformAmplitude = CorrectWaveform(protocol.RxTxSpecs.LM_Waveform_Time, protocol.RxTxSpecs.LM_Waveform_Amplitude, protocol.Timing.LM_OnTime).Amplitudes,
                    LowMomentWaveformTime = CorrectWaveform(protocol.RxTxSpecs.LM_Waveform_Time, protocol.RxTxSpecs.LM_Waveform_Amplitude, protocol.Timing.LM_OnTime).Times,
                    BarWidth = barWidth
                };

                await db.InsertAsync(row, ct);
            });
        }

        /// <summary>
        /// Stations are uniquely identifyed by the combination of FileId, LineNumber and StationNumber
        /// </summary>
        public async Task<IReadOnlyList<StationIdentity>> GetStationIdentitiesAsync(long projectId, CancellationToken ct = default)
        {
            var rows = await _database.Query<STBFileTable>()
                .Where(stb => stb.ProjectId == projectId)
                .Select(stb => new { stb.FileId, stb.LineNumber, stb.StationNumber })
                .ToListAsync(ct);

            // Rows with a null line or station number give no identity.
            return rows
                .Where(row => row.LineNumber.HasValue && row.StationNumber.HasValue)
                .Select(row => new StationIdentity(row.FileId, row.LineNumber!.Value, row.StationNumber!.Value))
                .ToList();
        }

        /// <summary>
        /// Gets the raw data coordinates from the database
        /// Raw data is ordered by the timestamp (UtmTime), the id (dataId) is the key used in the joins
        /// </summary>
        public async Task<List<RawDataCoordinates>> GetRawDataCoordinates(long projectId, CancellationToken ct = default)
        {
            return await _database.InTransactionAsync<List<RawDataCoordinates>>(_defaultSource, async (db) =>
            {
                var epsgDict = await _database.Query<ProjectsTable>()
                .Select(p => new { p.ProjectId, p.EPSG })
                .ToListAsync(ct);

                // ToDictionary throws on a duplicate ProjectId.
                var epsgLookup = epsgDict.ToDictionary(p => p.ProjectId, p => p.EPSG);

                return await _database.Query<RawDataTable>()
                .Where(p => p.ProjectId == projectId)
                .OrderBy(d => d.UtmTime)
                .Select(d => new RawDataCoordinates
                {
                    Time = d.UtmTime,
                    DataId = d.RawDataId,
                    FileId = d.FileId,
                    LineId = d.LineId,
                    Speed = d.GpsSpeed,
                    EPSG = epsgLookup[d.ProjectId],
                    UtmX = d.UtmX,
                    UtmY = d.UtmY
                }).ToListAsync(ct);
            }, ct);
        }

        /// <summary>
        /// Iterate the list, and saves the coordinate to the database.
        /// </summary>
        public async Task SetRawDataCoordinates(List<RawDataCoordinates> coordinates, CancellationToken ct = default)
        {
            await _database.InTransactionAsync(_defaultSource, async db =>
            {
                foreach (RawDataCoordinates coordinate in coordinates)
                {
                    // One update is sent per coordinate. Only the two profile coordinates change,
                    // and all updates commit or roll back together.
                    await db.UpdateAsync<RawDataTable>(d => d.RawDataId == coordinate.DataId,
                        new { coordinate.LineProfileCoordinate, coordinate.GlobalProfileCoordinate }, ct);
                }
            }, ct);
        }

        /// <summary>
        /// Inserts the raw data, in a List to the database.
        /// </summary>
        public async Task InsertRawData(ICollection<RawData> rawData, CancellationToken ct = default)
        {
            await _database.InTransactionAsync(_defaultSource, async db =>
            {
                // All rows are written in one insert call inside the transaction, so a failure
                // leaves none of them.
                await _database.InsertAsync(rawData.Select(data => new RawDataTable
                {
                    TransmitterMoment = data.TransmitterMoment,
                    TransmitterOn = data.TransmitterOn,
                    ReceiverChannel = data.ReceiverChannel,
                    TxCurrent = data.TxCurrent,
                    GpsTime = data.GpsTime,
                    GpsSpeed = data.GpsSpeed,
                    Temperature = data.Temperature,
                    GpsLatitude = data.GpsLatitude,
                    GpsLongitude = data.GpsLongitude,
                    GpsAltitude = data.GpsAltitude,
                    UtmX = data.UtmX,
                    UtmY = data.UtmY,
                    UtmZ = data.UtmZ,
                    UtmTime = data.UtmTime,
                    RxTxDistance = data.RxTxDistance,
                    AuxiliaryDevice1Data = data.AuxiliaryDevice1Data,
                    AuxiliaryDevice2Data = data.AuxiliaryDevice2Data,
                    LineProfileCoordinate = data.LineProfileCoordinate,
                    GlobalProfileCoordinate = data.GlobalProfileCoordinate,
                    ProjectId = data.ProjectId,
                    dBdt = data.dBdt,
                    Std = data.Std,
                    LineId = data.LineId,
                    FileId = data.FileId,
                    Filtered = data.FilterReasons
                }), ct);
            }, ct);
        }

        #region Import lines

        /// <summary>
        /// Returns the hash for the protocol data for a project, if any has been imported.
        /// </summary>
        public async Task<string?> GetProtocolHash(long projectId, CancellationToken ct = default)
        {
            return await _database.Query<ProtocolTable>()
                .Where(p => p.ProjectId == projectId)
                .Select(p => p.ProtocolHash)
                .FirstOrDefaultAsync(ct);
        }

        public async Task InsertLines(IReadOnlyList<Line> lines, long projectId, CancellationToken ct = default)
        {
            await _database.InTransactionAsync(_defaultSource, async db =>
            {
                var configId = await GetOrCreateImportedPartitionConfigAsync(db, projectId, ct);

                var existingConfigLines =
                    await db.Query<ConfigLineTable>()
                        .Where(line => line.ConfigId == configId)
                        .ToListAsync(ct);

                // The next sort order is one past the current maximum. DefaultIfEmpty(-1) makes it
                // 0 for an empty partition. With existing orders 0 to 4 the first new line gets 5.
                var nextSortOrder = existingConfigLines.Select(line => line.SortOrder).DefaultIfEmpty(-1).Max() + 1;

                foreach (var line in lines)
                {
                    // Create one leaf line per imported line number in the
                    // project's partition of the line set.
                    var configLineId = await db.InsertAndReturnRowIdAsync(new ConfigLineTable
                    {
                        ConfigId = configId,
                        ProjectId = projectId,
                        LineStartTime = line.StartTime,
                        LineEndTime = line.EndTime,
                        LineNumber = line.LineNumber,
                        SortOrder = nextSortOrder,
                        Origin = LineOrigin.Imported
                    }, ct);

                    // The Line row is a flat, project-member frame element from the original
                    // import; its Line->ConfigLine edge points back to that leaf for
                    // data-selection membership.
                    line.LineId = await db.InsertAndReturnRowIdAsync(new LineTable
                    {
                        ConfigLineId = configLineId,
                        LineStartTime = line.StartTime,
                        LineEndTime = line.EndTime,
                        LineNumber = line.LineNumber,
                        ProjectId = projectId,
                        SortOrder = nextSortOrder,
                        Origin = LineOrigin.Imported
                    }, ct);

                    // The config line and its flat Line row share the same sort order. This
                    // counter advances once for each imported line.
                    nextSortOrder++;
                }
            }, ct);
        }

        /// <summary>
        /// Returns the project's imported partition configuration, creating it if the project has none.
        /// </summary>
        private static async Task<long> GetOrCreateImportedPartitionConfigAsync(IDatabaseService db, long projectId, CancellationToken ct)
        {
            var configs = await db.Query<LineConfigTable>()
                .Where(config => config.ProjectId == projectId)
                .ToListAsync(ct);

            // An active partition is preferred over an inactive one, and then the lowest
            // SortOrder. False sorts before true, so descending order puts active rows first.
            var existingPartition = configs
                .Where(config => config.Kind == LineConfigKind.ImportedPartition)
                .OrderByDescending(config => config.IsActive)
                .ThenBy(config => config.SortOrder)
                .FirstOrDefault();

            if (existingPartition != null)
                return existingPartition.ConfigId;

            // Every alternative partition is an equal, switchable leaf-line set; the
            // first partition created gets a loader-defined name.
            var takenNames = configs.Select(config => config.Name).ToHashSet(StringComparer.Ordinal);

            // A new partition becomes active only if no other partition kind is active. This
            // avoids two active partitions.
            return await db.InsertAndReturnRowIdAsync(new LineConfigTable
            {
                ProjectId = projectId,
                Name = MakeUniqueConfigName("Original lines", takenNames),
                Kind = LineConfigKind.ImportedPartition,
                CreatedAt = DateTime.UtcNow,
                IsActive = configs.Any(config => config.Kind.IsPartition() && config.IsActive) is false,
                SortOrder = configs.Select(config => config.SortOrder).DefaultIfEmpty(-1).Max() + 1
            }, ct);
        }

        private static string MakeUniqueConfigName(string baseName, IReadOnlySet<string> takenNames)
        {
            if (!takenNames.Contains(baseName))
                return baseName;

            // Suffixes start at 2. If "Original lines" and "Original lines (2)" are taken, the
            // result is "Original lines (3)".
            var suffix = 2;
            while (true)
            {
                var candidate = $"{baseName} ({suffix})";
                if (!takenNames.Contains(candidate))
                    return candidate;

                suffix++;
            }
        }

        /// <summary>
        /// Rebuilds the ordered memberships of the project's active imported
        /// partition from the data: raw-data rows follow their flat
        /// imported <see cref="LineTable"/> row, stations follow their line entry,
        /// each ordered by time.
        /// </summary>
        public Task RebuildImportedLineMembershipsAsync(long projectId, CancellationToken ct = default)
        {
            return _database.InTransactionAsync(_defaultSource, async db =>
            {
                // Only active imported partitions take part. Config lines of inactive partitions
                // keep their memberships.
                var importedConfigIds =
                    await db.Query<LineConfigTable>()
                        .Where(config => config.ProjectId == projectId && config.Kind == LineConfigKind.ImportedPartition && config.IsActive)
                        .Select(config => config.ConfigId)
                        .ToListAsync(ct);

                // Without an active imported partition nothing is deleted and the existing
                // memberships stay as they are.
                if (importedConfigIds.Count == 0)
                    return;

                var importedConfigLineIds =
                    (await db.Query<ConfigLineTable>()
                        .Where(line => importedConfigIds.Contains(line.ConfigId))
                        .Select(line => line.ConfigLineId)
                        .ToListAsync(ct)).ToHashSet();

                // Every imported line row is a bare member line, even if it belongs to
                // several dialects.
                var lines =
                    (await db.Query<LineTable>()
                        .Where(line => line.ProjectId == projectId && line.ConfigLineId != null)
                        .ToListAsync(ct)).Where(line => importedConfigLineIds.Contains(line.ConfigLineId!.Value)).ToList();

                // The same applies when no imported line points into the active partition.
                if (lines.Count == 0)
                    return;

                // This maps each flat LineTable row to its config line. Raw and station rows carry
                // a LineId, and the map turns it into the ConfigLineId the membership rows need.
                var configLineByLineId = lines.ToDictionary(line => line.LineId, line => line.ConfigLineId!.Value);
                var importedConfigLineIdSet = configLineByLineId.Values.ToHashSet();

                // Old memberships of each imported config line are deleted before the new ones are
                // inserted, so running the rebuild again replaces rows and never duplicates them.
                // Both deletes and inserts run in one transaction.
                foreach (var configLineId in importedConfigLineIdSet)
                {
                    await db.DeleteAsync<RawDataLineMembershipTable>(membership => membership.ConfigLineId == configLineId, ct);
                    await db.DeleteAsync<LineStationTable>(membership => membership.ConfigLineId == configLineId, ct);
                }

                var rawRows =
                    await db.Query<RawDataTable>()
                        .Where(row => row.ProjectId == projectId && row.LineId != null)
                        .ToListAsync(ct);

                var rawOrderByLine = new Dictionary<long, int>();
                // Sorting by UtmTime and then RawDataId gives rows with equal timestamps a fixed
                // order, so a rebuild gives the same indexes each time.
                var rawMemberships = rawRows
                    .Where(row => configLineByLineId.ContainsKey(row.LineId!.Value))
                    .OrderBy(row => row.UtmTime)
                    .ThenBy(row => row.RawDataId)
                    .Select(row =>
                    {
                        var configLineId = configLineByLineId[row.LineId!.Value];
                        // Order indexes count up from 0 separately for each config line, following
                        // the global time order. For example, rows at t1 and t3 on line A and t2
                        // on line B give A indexes 0 and 1 and B index 0.
                        var orderIndex = rawOrderByLine.GetValueOrDefault(configLineId);
                        rawOrderByLine[configLineId] = orderIndex + 1;

                        // When the line coordinate is null, the global profile coordinate is used
                        // instead.
                        return new RawDataLineMembershipTable
                        {
                            ConfigLineId = configLineId,
                            RawDataId = row.RawDataId,
                            LineProfileCoordinate = row.LineProfileCoordinate ?? row.GlobalProfileCoordinate,
                            OrderIndex = orderIndex
                        };
                    })
                    .ToList();

                var stationRows =
                    await db.Query<StationStackTable>()
                        .Where(row => row.ProjectId == projectId && row.LineId != null)
                        .ToListAsync(ct);

                var stationOrderByLine = new Dictionary<long, int>();
                // Stations get the same numbering as raw data: by Time, then StationId, with a
                // separate count per config line.
                var stationMemberships = stationRows
                    .Where(row => configLineByLineId.ContainsKey(row.LineId!.Value))
                    .OrderBy(row => row.Time)
                    .ThenBy(row => row.StationId)
                    .Select(row =>
                    {
                        var configLineId = configLineByLineId[row.LineId!.Value];
                        var orderIndex = stationOrderByLine.GetValueOrDefault(configLineId);
                        stationOrderByLine[configLineId] = orderIndex + 1;

                        return new LineStationTable
                        {
                            ConfigLineId = configLineId,
                            StationId = row.StationId,
                            ProjectId = projectId,
                            LineProfileCoordinate = row.LineProfileCoordinate ?? row.GlobalProfileCoordinate,
                            OrderIndex = orderIndex
                        };
                    })
                    .ToList();

                // The inserts are skipped for empty lists, so nothing is inserted for an empty
                // batch.
                if (rawMemberships.Count > 0)
                    await db.InsertAsync<RawDataLineMembershipTable>(rawMemberships, ct);

                if (stationMemberships.Count > 0)
                    await db.InsertAsync<LineStationTable>(stationMemberships, ct);
            }, ct);
        }

        /// <summary>
        /// Insert a single imported line as one flat leaf line of the project's
        /// original imported partition (created on first use). If the partition
        /// already holds a line with that line number, that line is reused and its
        /// time span widened to cover the new line; otherwise a new one is appended.
        /// </summary>
        public async Task<long> InsertLineAsync(Line line, long projectId, CancellationToken ct = default)
        {
            return await _database.InTransactionAsync(_defaultSource, async db =>
            {
                var configId = await GetOrCreateImportedPartitionConfigAsync(db, projectId, ct);
                var lineNumber = line.LineNumber;

                // Lines are matched only by line number within this partition. A line number that
                // comes again is merged into the existing config line.
                var existingConfigLine = await db.Query<ConfigLineTable>()
                    .FirstOrDefaultAsync(c => c.ConfigId == configId && c.LineNumber == lineNumber, ct);

                long configLineId;
                int sortOrder;

                if (existingConfigLine != null)
                {
                    configLineId = existingConfigLine.ConfigLineId;
                    sortOrder = existingConfigLine.SortOrder;

                    // The stored span is widened, never shrunk. For example, an existing span of
                    // 10:00–10:30 plus a new one of 10:20–11:00 becomes 10:00–11:00.
                    await db.UpdateAsync<ConfigLineTable>(c => c.ConfigLineId == configLineId,
                        new
                        {
                            LineStartTime = line.StartTime < existingConfigLine.LineStartTime
                                ? line.StartTime
                                : existingConfigLine.LineStartTime,
                            LineEndTime = line.EndTime > existingConfigLine.LineEndTime
                                ? line.EndTime
                                : existingConfigLine.LineEndTime
                        }, ct);
                }
                else
                {
                    var existingConfigLines = await db.Query<ConfigLineTable>()
                        .Where(c => c.ConfigId == configId)
                        .ToListAsync(ct);

                    // This uses the same next-sort-order rule as InsertLines: one past the
                    // maximum, or 0 when the partition is empty.
                    sortOrder = existingConfigLines.Select(c => c.SortOrder).DefaultIfEmpty(-1).Max() + 1;

                    configLineId = await db.InsertAndReturnRowIdAsync(new ConfigLineTable
                    {
                        ConfigId = configId,
                        ProjectId = projectId,
                        LineStartTime = line.StartTime,
                        LineEndTime = line.EndTime,
                        LineNumber = line.LineNumber,
                        SortOrder = sortOrder,
                        Origin = LineOrigin.Imported
                    }, ct);
                }

                // A new LineTable row is inserted in both branches. A reused config line therefore
                // gets a further flat Line pointing at it, with the config line's sort order.
                return await db.InsertAndReturnRowIdAsync(new LineTable
                {
                    ConfigLineId = configLineId,
                    LineStartTime = line.StartTime,
                    LineEndTime = line.EndTime,
                    LineNumber = line.LineNumber,
                    ProjectId = projectId,
                    SortOrder = sortOrder,
                    Origin = LineOrigin.Imported
                }, ct);
            }, ct);
        }

        /// <summary>
        /// Updates the flat imported line bare member for continuation import and
        /// keeps its leaf line, which may be shared by several line configurations.
        /// </summary>
        public async Task UpdateLineAsync(Line line, long projectId, CancellationToken ct = default)
        {
            var lineId = line.LineId;

            await _database.InTransactionAsync(_defaultSource, async db =>
            {
                await db.UpdateAsync<LineTable>(l => l.LineId == lineId && l.ProjectId == projectId,
                    new
                    {
                        LineStartTime = line.StartTime,
                        LineEndTime = line.EndTime,
                        LineNumber = line.LineNumber
                    }, ct);

                // The config line is read after the update, and only for the same project. If
                // there is no such line, neither update changes anything.
                var configLineId = (await db.Query<LineTable>()
                    .Where(l => l.LineId == lineId && l.ProjectId == projectId)
                    .FirstOrDefaultAsync(ct))?.ConfigLineId;

                // The config line takes the new times exactly, with no widening, because it tracks
                // this flat line during a continued import.
                if (configLineId != null)
                    await db.UpdateAsync<ConfigLineTable>(c => c.ConfigLineId == configLineId,
                        new
                        {
                            LineStartTime = line.StartTime,
                            LineEndTime = line.EndTime,
                            LineNumber = line.LineNumber
                        }, ct);
            }, ct);
        }

        /// <summary>
        /// If the line already exists, then
        /// Line.LineId, Line.LineStartTime, Line.LineEndTime and Line.lineNumber are returned.
        /// </summary>
        public async Task<Line?> TryGetLine(long projectId, int lineNumber, CancellationToken ct = default)
        {
            return await _database.Query<LineTable>()
                .Where(line => line.ProjectId == projectId && line.LineNumber == lineNumber)
                .Select(line => new Line
                {
                    StartTime = line.LineStartTime,
                    EndTime = line.LineEndTime,
                    LineNumber = line.LineNumber,
                    LineId = line.LineId
                })
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// Tables are needed for old APIs for example the dB-dt 3D View.
        /// Will delete any Line data with no connection to stations/Observations
        /// </summary>
        public async Task<int> DeleteLinesWithoutDataAsync(long projectId, CancellationToken ct = default)
        {
            int deletedLinesWithoutData = 0;
            List<LineTable> lines = await _database.Query<LineTable>().Where(line => line.ProjectId == projectId).ToListAsync(ct);

            if (lines.Count > 0)
            {
                // Only raw data counts as data here. Station rows are not checked.
                HashSet<long> linesWithData =
                    (await
                        _database.Query<RawDataTable>().Where(r => r.ProjectId == projectId).Select(r => new { r.LineId }).ToListAsync(ct
                        ))
                    .Where(r => r.LineId.HasValue)
                    .Select(r => r.LineId!.Value)
                    .ToHashSet();

                foreach (LineTable line in lines)
                {
                    // Lines that own raw data and manually created lines are always kept. Only
                    // imported lines without raw data are removed.
                    if (linesWithData.Contains(line.LineId) || line.Origin == LineOrigin.Manual)
                        continue;

                    var configLineId = line.ConfigLineId;
                    // A line with a config line is removed by deleting the config line, unless a
                    // kept line shares it, and any other line is deleted directly. The count goes
                    // up by one for each line either way.
                    var configLineKept = configLineId != null && lines.Any(other => other.LineId != line.LineId
                        && other.ConfigLineId == configLineId
                        && (linesWithData.Contains(other.LineId) || other.Origin == LineOrigin.Manual));
                    if (configLineId != null && !configLineKept)
                        await _database.DeleteAsync<ConfigLineTable>(c => c.ConfigLineId == configLineId.Value, ct);
                    else
                        await _database.DeleteAsync<LineTable>(l => l.LineId == line.LineId, ct);

                    deletedLinesWithoutData++;
                }
            }
            return deletedLinesWithoutData;
        }

        /// <summary>
        /// Acquisition time span (first & last GPS timestamp) of every imported file.
        /// </summary>
        public async Task<IReadOnlyList<ImportedTimeRange>> GetImportedTimeRangesAsync(long projectId, CancellationToken ct = default)
        {
            var rows = await _database.Query<RawDataTable>()
                .Where(r => r.ProjectId == projectId)
                .Select(r => new { FileId = r.FileId, r.GpsTime })
                .ToListAsync(ct);

            var rangesByFile = new Dictionary<long, (DateTime Start, DateTime End)>();

            foreach (var row in rows)
            {
                // This keeps the earliest and latest GpsTime per FileId. For example, times 10:05,
                // 10:01 and 10:09 in one file give 10:01–10:09. Files with no raw rows produce no
                // range.
                if (rangesByFile.TryGetValue(row.FileId, out var range))
                {
                    rangesByFile[row.FileId] = (
                        row.GpsTime < range.Start ? row.GpsTime : range.Start,
                        row.GpsTime > range.End ? row.GpsTime : range.End);
                }
                else
                {
                    rangesByFile[row.FileId] = (row.GpsTime, row.GpsTime);
                }
            }

            // One range is returned per file, with no file id, and the code applies no ordering.
            return rangesByFile.Values
                .Select(range => new ImportedTimeRange(range.Start, range.End))
                .ToList();
        }

        /// <summary>
        /// Reads the profile-coordinate chain state from the database so a
        /// continued import can resume the chains: the global anchor row and the
        /// latest imported row per line.
        /// </summary>
        /// <param name="resumeGlobalChainAtHighestCoordinate">
        /// Whether a resumed global chain continues from its highest coordinate
        /// (true) or from the most recent time with that chain present (false).
        /// </param>
        public async Task<ProfileCoordinateSeeds> GetProfileCoordinateSeedsAsync(long projectId, bool resumeGlobalChainAtHighestCoordinate, CancellationToken ct = default)
        {
            var rows = await _database.Query<RawDataTable>()
                .Where(r => r.ProjectId == projectId)
                .Select(r => new
                {
                    r.LineId,
                    r.GpsTime,
                    r.UtmX,
                    r.UtmY,
                    r.LineProfileCoordinate,
                    r.GlobalProfileCoordinate
                })
                .ToListAsync(ct);

            // The anchor stays null only when the project has no raw-data rows.
            RawData? anchor = null;
            // Negative infinity lets any real coordinate beat the starting value, so the first row
            // always becomes the anchor. A NaN coordinate fails every comparison and can only win
            // through the time test.
            var anchorCoordinate = double.NegativeInfinity;
            var anchorTime = DateTime.MinValue;
            var lastByLine = new Dictionary<long, (DateTime Time, RawData Data)>();

            foreach (var row in rows)
            {
                // This seed row holds just the chain fields. The list members are empty so the
                // object is complete without loading measurement data.
                var data = new RawData
                {
                    LineId = row.LineId,
                    GpsTime = row.GpsTime,
                    UtmX = row.UtmX,
                    UtmY = row.UtmY,
                    LineProfileCoordinate = row.LineProfileCoordinate,
                    GlobalProfileCoordinate = row.GlobalProfileCoordinate,
                    AuxiliaryDevice1Data = new(),
                    AuxiliaryDevice2Data = new(),
                    dBdt = new(),
                    Std = new(),
                    FilterReasons = new()
                };

                // The anchor is either the row with the highest global profile
                // coordinate (the most recent one on ties) or the most recent row.
                if (resumeGlobalChainAtHighestCoordinate ? row.GlobalProfileCoordinate > anchorCoordinate || (row.GlobalProfileCoordinate == anchorCoordinate && row.GpsTime >= anchorTime) : row.GpsTime >= anchorTime)
                {
                    // The anchor rule keeps one row. In highest-coordinate mode a larger
                    // GlobalProfileCoordinate wins, and on an equal coordinate the row with the
                    // same or later GpsTime wins. Otherwise the latest GpsTime wins. Because the
                    // time test uses >=, a later-listed row beats an earlier one with the same
                    // time.
                    anchor = data;
                    anchorCoordinate = row.GlobalProfileCoordinate;
                    anchorTime = row.GpsTime;
                }

                // This keeps the latest row per LineId, using the same tie rule as the anchor: on
                // equal GpsTime the later-listed row replaces the earlier one. Rows with a null
                // LineId feed the anchor but no line entry.
                if (row.LineId is long lineId && (!lastByLine.TryGetValue(lineId, out var last) || row.GpsTime >= last.Time))
                {
                    lastByLine[lineId] = (row.GpsTime, data);
                }
            }

            // Only the RawData objects are returned; the times were needed just for the
            // comparisons. A line with no rows has no entry in the dictionary.
            return new ProfileCoordinateSeeds(anchor, lastByLine.ToDictionary(entry => entry.Key, entry => entry.Value.Data));
        }

        /// <summary>
        /// Gets the lines from the database
        /// </summary>
        public async Task<List<Line>> GetLines(long projectId, CancellationToken ct = default)
        {
            return await _database.Query<LineTable>()
                .Where(line => line.ProjectId == projectId && line.Origin == LineOrigin.Imported)
                .Select(line => new Line
                {
                    StartTime = line.LineStartTime,
                    EndTime = line.LineEndTime,
                    LineNumber = line.LineNumber,
                    LineId = line.LineId
                }).ToListAsync(ct);
        }

        /// <summary>
        /// The kind of the project's active line configuration, or null if the
        /// project has none.
        /// </summary>
        public async Task<LineConfigKind?> GetActiveLineConfigKindAsync(long projectId, CancellationToken ct = default)
        {
            var config = await _database.Query<LineConfigTable>()
                .Where(config => config.ProjectId == projectId
                    && config.IsActive)
                .ToListAsync(ct);

            // When several configurations are active, the first one in query order decides. An
            // empty result gives null.
            return config.Count is 0 ? null : config[0].Kind;
        }

        /// <summary>
        /// Store the processing settings JSON for a project on its project row.
        /// </summary>
        public async Task SetProcessingSettingsJson(long projectId, string json, CancellationToken ct = default)
        {
            await _database.InTransactionAsync(_defaultSource, async db =>
            {
                await db.UpdateAsync<ProjectsTable>(p => p.ProjectId == projectId,
                    new { ProcessingSettings = json }, ct);
            }, ct);
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Converts the waveform times to seconds and removes the samples before -onTime.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        private static (List<double> Times, List<double> Amplitudes) CorrectWaveform(double[] time, double[] amplitude, int onTime)
        {
            // When no time reaches the threshold, FindIndex returns -1. When the first time
            // already reaches it, FindIndex returns 0. Both cases keep every sample.
            var correctedTimes = time.Select(t => t / 1e6).ToList();
            // Times and amplitudes must pair up one to one, and arrays of different length throw.
            // Times are converted from microseconds to seconds before the lengths are compared.
            if (time.Length == amplitude.Length)
            {
                // Convert the threshold time to seconds
                double thresholdTime = -(onTime * 1e-6);

                // Find the index of the first time value greater or equal to -Tonset
                int thresholdIndex = correctedTimes.FindIndex(t => t >= thresholdTime);

                // If there is no value to trim, give the original times and amplitudes
                if (thresholdIndex <= 0)
                    return (correctedTimes, [.. amplitude]);

                // The same count is removed from both lists so the samples stay aligned. For
                // example, with onTime 2000 µs the threshold is -0.002 s, and samples before the
                // first time at or above it are dropped.
                correctedTimes.RemoveRange(0, thresholdIndex);
                var correctedAmplitudes = amplitude.ToList();
                correctedAmplitudes.RemoveRange(0, thresholdIndex);
                
                return (correctedTimes, correctedAmplitudes);
            } else
            {
                throw new ArgumentException("Time and amplitude arrays must have the same length.");
            }
        }
        
        /// <summary>
        /// Converts the waveform arrays to proper arrays, required by the legacy Calculation.Run. Waveform times needs to be in seconds.
        /// Returns the waveform where all amplitudes happening before -onTime is removed.
        /// </summary>
        /// <returns>The times converted to sec and the amplitudes trimmed at times more negative than -onTime</returns>
        private static (double[] Lmt, double[] Lma, double[] Hmt, double[] Hma) TrimWaveformForLegacy(
            double[] lmTime,
            double[] lmAmplitude,
            double[] hmTime,
            double[] hmAmplitude,
            int lmOnTimeUs,
            int hmOnTimeUs)
        {
            // The low and high moment arrays are trimmed separately. A pair whose lengths differ
            // is only converted to seconds and not trimmed.
            lmTime = [.. lmTime.Select(t => t / 1e6)];
            if (lmTime.Length == lmAmplitude.Length)
            {
                double thresholdTime = -(lmOnTimeUs * 1e-6);
                (lmTime, lmAmplitude) = TrimWaveformArraysCopy(lmTime, lmAmplitude, thresholdTime);
            }

            hmTime = [.. hmTime.Select(t => t / 1e6)];
            if (hmTime.Length == hmAmplitude.Length)
            {
                double thresholdTime = -(hmOnTimeUs * 1e-6);
                (hmTime, hmAmplitude) = TrimWaveformArraysCopy(hmTime, hmAmplitude, thresholdTime);
            }

            return (lmTime, lmAmplitude, hmTime, hmAmplitude);
        }

        /// <summary>
        /// On newly sliced arrays, avoid modifing the database arrays.
        /// Remove any time data before the waveform starts.
        /// </summary>
        private static (double[] Times, double[] Amplitudes) TrimWaveformArraysCopy(double[] timeArray, double[] amplitudeArray, double thresholdTime)
        {
            // Arrays of different length are returned untrimmed. A null array becomes empty.
            if (timeArray.Length != amplitudeArray.Length)
                return (timeArray ?? [], amplitudeArray ?? []);

            int thresholdIndex = Array.FindIndex(timeArray, time => time >= thresholdTime);
            if (thresholdIndex <= 0)
                return (timeArray, amplitudeArray);

            // This is the number of samples kept. For example, 10 samples with the threshold at
            // index 3 keep indexes 3 to 9, which is 7 samples.
            int newLength = timeArray.Length - thresholdIndex;

            // New arrays are filled so the input arrays are left unchanged.
            double[] timesAfterThreshold = new double[newLength];
            double[] amplitudesAfterThreshold = new double[newLength];

            // Copy elements from index thresholdIndex to the end
            Array.Copy(timeArray, thresholdIndex, timesAfterThreshold, 0, newLength);
            Array.Copy(amplitudeArray, thresholdIndex, amplitudesAfterThreshold, 0, newLength);

            return (timesAfterThreshold, amplitudesAfterThreshold);
        }
        #endregion
    }

    }
