/*
 * Copies a legacy workspace into the new database inside one transaction, in a fixed order where
 * each step uses the ids produced by the step before it. Lines are inserted first, giving a map
 * from line number to row id. Raw stacks then record a map from legacy raw id to new raw id.
 * Station stacks are linked to raw stacks by nearest profile distance and produce maps keyed by
 * legacy averaged id. Inversion models and profiles use those maps last. Everything runs under the
 * transaction opened by InsertLegacyWorkspaceAsync, so an exception in any step propagates out of
 * that call.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Workspace.Domain.Entities.Legacy;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Data.Legacy;

public sealed class LegacyMigrationRepository : ILegacyMigrationRepository
{
    // for Legacy Files
    private const string SyntheticFileName = "legacy-import";

    private readonly IDatabaseService _db;
    private readonly ILogger<LegacyMigrationRepository> _logger;

    public LegacyMigrationRepository(IDatabaseService db, ILogger<LegacyMigrationRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Delegates straight to the database service; the boolean is passed through as is.
    /// </summary>
    public async Task<Shared.Types.Error> ConnectAsync(string targetPath, CancellationToken ct = default) =>
        await _db.ConnectAsync(targetPath, false, ct);

    /// <summary>
    /// The result reports the new project id, the synthetic file id, and whether at least one
    /// station row was written.
    /// </summary>
    public async Task<LegacyMigrationResult> InsertLegacyWorkspaceAsync(LegacyWorkspaceData legacy, InstrumentType instrumentType, string targetPath, string source,
        IProgress<(double progress, string message)>? progress = null, CancellationToken ct = default) =>
        await _db.InTransactionAsync(source, async db =>
        {
            // Used as the project name only when the legacy project has none; for "survey.db" this
            // gives "survey".
            var fallbackProjectName = Path.GetFileNameWithoutExtension(targetPath);

            // Runs before any insert, so a workspace with neither a usable UTM zone nor any raw
            // coordinates throws before rows are written.
            var epsg = ComputeEpsg(legacy.RxTxSpecs.Specs, legacy.RawStacks);

            progress?.Report((0.15, Resources.Workspace_MigrationCreatingProject));
            var projectId = await db.InsertAndReturnRowIdAsync(new ProjectsTable()
            {
                Name = legacy.Project?.ProjectName ?? fallbackProjectName,
                CreatedAt = DateTime.UtcNow,
                IsChecked = true,
                EPSG = epsg,
            }, ct);

            // Must run before raw and station imports, which resolve their LineId through this
            // map.
            var lineIdsByNumber = await InsertLinesAsync(db, legacy.SurveyLines, projectId, ct);

            progress?.Report((0.2, Resources.Workspace_MigrationImportingProtocol));
            // The protocol row is written only when instrument specs exist; without them the
            // project has no protocol.
            if (legacy.RxTxSpecs.Specs is { } specs)
            {
                var protocol = BuildProtocol(specs, legacy.RxTxSpecs, instrumentType, projectId);
                await db.InsertAsync(protocol, ct);
            }

            // All raw and station rows need a FileId, so one placeholder file row stands in for
            // the legacy source; its hash includes the project id, so each imported project gets a
            // distinct hash.
            var fileId = await db.InsertAndReturnRowIdAsync(new STBFileTable()
            {
                ProjectId = projectId,
                FileName = SyntheticFileName,
                ImportedAt = DateTime.UtcNow,
                FileHash = $"legacy-import-{projectId}",
                FileContents = [], 
            }, ct);

            progress?.Report((0.3, Resources.Workspace_MigrationImportingRawData));
            // The returned legacy-to-new raw id map is what lets station rows list the new ids of
            // their contributing raw stacks.
            var legacyToNewRawId = await InsertRawDataAsync(db, legacy.RawStacks, projectId, fileId, lineIdsByNumber, ct);
            var stationMaps = await InsertStationStacksAsync(db, legacy.StationStacks, legacy.RawStacks, legacyToNewRawId, projectId, fileId, lineIdsByNumber, ct);

            progress?.Report((0.55, Resources.Workspace_MigrationImportingInversion));
            // Needs the station maps, because models refer to stations by their legacy averaged
            // id, not by the new row ids.
            await InsertInversionsAsync(db, legacy.InversionModels, legacy.Profiles, projectId, lineIdsByNumber, stationMaps, ct);

            // NumbersByAveragedId gets an entry for each station that produced at least one row,
            // so the flag is true only if some station had low- or high-moment gates.
            return new LegacyMigrationResult(projectId, fileId, stationMaps.NumbersByAveragedId.Count > 0);
        }, ct);
    
    /// <summary>
    /// Opens a transaction on the same database service, independent of the one used by
    /// InsertLegacyWorkspaceAsync.
    /// </summary>
    public Task<ITransaction> StartTransactionAsync(string source, CancellationToken ct = default) => 
        _db.BeginTransactionAsync(source, ct);

    private static async Task<Dictionary<int, long>> InsertLinesAsync(IDatabaseService db, IReadOnlyList<LegacySurveyLine> lines, long projectId, CancellationToken ct)
    {
        // If two legacy lines share a number, both rows are inserted and the map keeps the id of
        // the later one.
        var byNumber = new Dictionary<int, long>();
        foreach (var line in lines)
        {
            var lineId = await db.InsertAndReturnRowIdAsync(new LineTable()
            {
                LineStartTime = line.StartTime,
                LineEndTime = line.EndTime,
                LineNumber = line.LineNumber,
                ProjectId = projectId
            }, ct);
            byNumber[line.LineNumber] = lineId;
        }

        return byNumber;
    }

    private static async Task<Dictionary<long, long>> InsertRawDataAsync(
        IDatabaseService db, IReadOnlyList<LegacyRawStack> rawStacks,
        long projectId, long fileId, IReadOnlyDictionary<int, long> lineIdsByNumber, CancellationToken ct)
    {
        // Keys are legacy RawDataId values; a repeated legacy id keeps only the last inserted
        // row's id.
        var legacyToNewRawId = new Dictionary<long, long>(rawStacks.Count);
        if (rawStacks.Count == 0) return legacyToNewRawId;

        // importing in order makes a tiny difference, so just for symmetry
        foreach (var raw in rawStacks.OrderBy(r => r.Timestamp))
        {
            // Each row is inserted separately because its new id is needed for the map.
            var newId = await db.InsertAndReturnRowIdAsync(MapRawStack(raw, projectId, fileId, lineIdsByNumber), ct);
            legacyToNewRawId[raw.RawDataId] = newId;
        }

        return legacyToNewRawId;
    }

    private static RawDataTable MapRawStack(LegacyRawStack legacy, long projectId, long fileId, IReadOnlyDictionary<int, long> lineIdsByNumber)
    {
        // Throws ArgumentException when the channel names neither moment, which aborts the whole
        // import transaction.
        var (transmitterMoment, receiverChannel) = LegacyChannelToMomentAndChannel(legacy.Channel);

        // A raw stack whose line number was not imported gets no LineId and no line profile
        // coordinate, but still keeps its global profile coordinate.
        var hasLine = lineIdsByNumber.TryGetValue(legacy.LineNumber, out var lineId);

        var gates = legacy.VoltageValues.Select(v => (float)v).ToList();
        var std = legacy.VoltageValuesStd.Select(v => (float)v).ToList();

        // Missing GPS latitude, longitude and elevation become 0, and UtmZ falls back to elevation
        // before 0. Math.Round uses banker's rounding, so a temperature of 20.5 is stored as 20.
        return new RawDataTable
        {
            TransmitterMoment = transmitterMoment,
            TransmitterOn = true,
            ReceiverChannel = receiverChannel,
            TxCurrent = legacy.Current,
            Temperature = (int)Math.Round(legacy.TxTemp),
            GpsTime = legacy.Timestamp,
            GpsLatitude = legacy.Latitude ?? 0,
            GpsLongitude = legacy.Longitude ?? 0,
            GpsAltitude = legacy.Elevation ?? 0,
            GpsSpeed = legacy.Speed,
            UtmX = legacy.UtmX,
            UtmY = legacy.UtmY,
            UtmZ = legacy.UtmZ ?? legacy.Elevation ?? 0,
            UtmTime = legacy.Timestamp,
            AuxiliaryDevice1Data = new Dictionary<string, double>
            {
                { "CoilDistance", legacy.RxTxDistance },
                { "CoilDistanceBField", legacy.RxTxDistanceBField },
            },
            AuxiliaryDevice2Data = new Dictionary<string, double>(),
            RxTxDistance = legacy.RxTxDistance,
            LineProfileCoordinate = hasLine ? legacy.ProfileDistance : null,
            GlobalProfileCoordinate = legacy.TotalSurveyDistance,
            ProjectId = projectId,
            FileId = fileId,
            LineId = hasLine ? lineId : null,
            dBdt = gates,
            Std = std,
            Filtered = InUseToFilteringReasons(legacy.InUseFlags, gates.Count),
        };
    }

    // legacy InUse flag per gate 1 is used, 0 is disabled 
    // in the new code unused like this means the other filtering reason
    private static List<FilteringReason> InUseToFilteringReasons(IReadOnlyList<int> inUse, int gateCount)
    {
        // The output always has exactly gateCount entries whatever the flag count. For example,
        // flags [1, 0] with 3 gates give [NoFiltering, NotUsedDueToOtherSelectedGates,
        // NoFiltering]; missing flags count as in use.
        var filtered = new List<FilteringReason>(gateCount);
        for (var i = 0; i < gateCount; i++)
        {
            var unused = i < inUse.Count && inUse[i] == 0;
            filtered.Add(unused ? FilteringReason.NotUsedDueToOtherSelectedGates : FilteringReason.NoFiltering);
        }
        return filtered;
    }

    // after inserting the legacy stations (averaged data) keep track of their numbers and
    // their ids (because there is no guarantee that they have the same id, and inversion models
    // refer to the averaged data id)
    private sealed record StationImportMaps(
        // so that numeration is preserved
        IReadOnlyDictionary<long, int> NumbersByAveragedId,
        IReadOnlyDictionary<long, IReadOnlyDictionary<MomentType, long>> StationIdsByAveragedId,
        // where each station sits on the global profile, for the models placed on it
        IReadOnlyDictionary<long, double> GlobalProfileByAveragedId);

    private async Task<StationImportMaps> InsertStationStacksAsync(
        IDatabaseService db, IReadOnlyList<LegacyStationStack> stations,
        IReadOnlyList<LegacyRawStack> rawStacks,
        IReadOnlyDictionary<long, long> legacyToNewRawId,
        long projectId, long fileId, IReadOnlyDictionary<int, long> lineIdsByNumber, CancellationToken ct)
    {
        // Empty maps are still returned when there are no stations, so later steps can look ids up
        // without null checks.
        var stationNumbersByAveragedId = new Dictionary<long, int>();
        var stationIdsByAveragedId = new Dictionary<long, IReadOnlyDictionary<MomentType, long>>();
        var globalProfileByAveragedId = new Dictionary<long, double>();
        if (stations.Count == 0) return new StationImportMaps(stationNumbersByAveragedId, stationIdsByAveragedId, globalProfileByAveragedId);

        // Raw stacks on lines that have no stations are never looked up here, so they are linked
        // to no station row.
        var rawByLine = rawStacks.GroupBy(r => r.LineNumber).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var lineStations in stations.GroupBy(s => s.LineNumber))
        {
            var hasLine = lineIdsByNumber.TryGetValue(lineStations.Key, out var lineId);
            // matching station coordinate to legacy raw stacks brings stuff into the same bin, needed
            // to insert the extra tables that link stations & raw data (as bins are not guaranteed to be contigious this can't be sidestepped)
            var ordered = lineStations.OrderBy(s => s.ProfileDistance).ThenBy(s => s.Timestamp).ToList();
            // Null when no raw stack shares the line number; the binning then returns an empty map
            // and station rows get no raw links.
            var rawOnLine = rawByLine.GetValueOrDefault(lineStations.Key);
            var contributions = BinRawToNearestStation(ordered, rawOnLine);

            // Numbering restarts at 1 on each line, so the same number can appear on different
            // lines.
            var stationNumber = 1;
            foreach (var station in ordered)
            {
                // The line lookup result is reused for every station on this line, so all its
                // stations share one LineId or all have none.
                var rows = MapStationStack(station, contributions, legacyToNewRawId, projectId, fileId, hasLine ? lineId : null, stationNumber).ToList();
                // A station with no gates for either moment is skipped, does not use up a station
                // number and is absent from every map, so models pointing at it get a synthetic
                // number later.
                if (rows.Count == 0) continue;

                // One row per moment means a station can have up to two ids, one for Low and one
                // for High.
                var idsByMoment = new Dictionary<MomentType, long>(rows.Count);
                foreach (var row in rows)
                {
                    // Every row of a station carries the same station number, so its low and high
                    // rows line up.
                    idsByMoment[row.TransmitterMoment] = 
                        await db.InsertAndReturnRowIdAsync(row, ct);
                }

                // The maps are keyed by the legacy averaged id, which inversion models refer to;
                // the new row ids may differ from the legacy ones.
                stationNumbersByAveragedId[station.AveragedDataId] = stationNumber;
                // Inversion models use the stored ids to fill UsedStations and to set the
                // StationId of each dataset.
                stationIdsByAveragedId[station.AveragedDataId] = idsByMoment;
                // The station's survey distance, not the model's own, becomes the model's global
                // coordinate.
                globalProfileByAveragedId[station.AveragedDataId] = station.TotalSurveyDistance;
                stationNumber++;
            }
        }

        return new StationImportMaps(stationNumbersByAveragedId, stationIdsByAveragedId, globalProfileByAveragedId);
    }

    // assign each raw stack to the station (averaged) data it is closest to
    // by their measurement station (Profile distance)
    private Dictionary<(long stationId, MomentType moment), List<LegacyRawStack>> BinRawToNearestStation(
        IReadOnlyList<LegacyStationStack> orderedStations,
        IReadOnlyList<LegacyRawStack>? lineRaw)
    {
        // Keys pair the legacy averaged id with the moment, so low and high raw stacks of one
        // station fall into separate buckets.
        var contributions = new Dictionary<(long, MomentType), List<LegacyRawStack>>();
        if (orderedStations.Count == 0 || lineRaw is null) return contributions;

        foreach (var raw in lineRaw)
        {
            var moment = LegacyChannelToMomentAndChannel(raw.Channel).moment;
            // On a tie, MinBy keeps the first station in the ordered list, so the station with the
            // smaller profile distance wins. For stations at 0 and 10, a raw stack at 5 goes to
            // the station at 0.
            var nearest = orderedStations.MinBy(s => Math.Abs(s.ProfileDistance - raw.ProfileDistance));
            if (nearest is null)
            {
                _logger.LogWarning("No nearest station for the raw stack at profile distance {ProfileDistance} among {StationCount} stations; skipping it", raw.ProfileDistance, orderedStations.Count);
                continue;
            }

            // The key uses the legacy averaged id because MapStationStack looks buckets up by that
            // id before any new ids exist.
            var key = (nearest.AveragedDataId, moment);
            if (!contributions.TryGetValue(key, out var bucket))
            {
                bucket = [];
                contributions[key] = bucket;
            }
            bucket.Add(raw);
        }

        return contributions;
    }

    private static IEnumerable<StationStackTable> MapStationStack(
        LegacyStationStack legacy, IReadOnlyDictionary<(long stationId, MomentType moment), List<LegacyRawStack>> contributions,
        IReadOnlyDictionary<long, long> legacyToNewRawId, long projectId, long fileId, long? lineId, int stationNumber)
    {
        // The low-moment row is yielded before the high-moment row, which sets the insert order.
        // Each row is yielded only when that moment has gate values.
        if (legacy.LmVoltageValues.Count > 0)
        {
            // If no raw stack was binned for this station and moment, the lookup leaves null and
            // BuildStationRow treats it as an empty list.
            contributions.TryGetValue((legacy.AveragedDataId, MomentType.Low), out var moment);
            yield return BuildStationRow(legacy, moment, legacyToNewRawId, projectId, fileId, lineId, stationNumber, MomentType.Low);
        }
        if (legacy.HmVoltageValues.Count > 0)
        {
            contributions.TryGetValue((legacy.AveragedDataId, MomentType.High), out var moment);
            yield return BuildStationRow(legacy, moment, legacyToNewRawId, projectId, fileId, lineId, stationNumber, MomentType.High);
        }
    }

    private static StationStackTable BuildStationRow(LegacyStationStack legacy, IReadOnlyList<LegacyRawStack>? momentRaw, IReadOnlyDictionary<long, long> legacyToNewRawId,
        long projectId, long fileId, long? lineId, int stationNumber, MomentType moment)
    {
        // The moment chooses which of the legacy gate, standard deviation and in-use arrays are
        // copied into this row.
        var isHigh = moment == MomentType.High;

        // Gates of the active moment
        var gates = (moment == MomentType.High ? legacy.HmVoltageValues : legacy.LmVoltageValues).Select(v => (float)v).ToList();
        var std = (moment == MomentType.High ? legacy.HmVoltageValuesStd : legacy.LmVoltageValuesStd).Select(v => (float)v).ToList();
        var inUse = isHigh ? legacy.HmInUseFlags : legacy.LmInUseFlags;

        // With no contributing raw stacks the row still gets written, with channel A, a current of
        // 0 and no raw ids.
        var raw = momentRaw ?? [];
        // B channel if all raw stacks are on the B channel
        var channel = raw.Count > 0 && raw.All(r => LegacyChannelToMomentAndChannel(r.Channel).channel == ChannelType.B) ? ChannelType.B : ChannelType.A;
        // realistically all have the same current but this stays in line with histograms tab
        var meanCurrent = raw.Count > 0 ? raw.Average(r => r.Current) : 0d;

        // The line profile coordinate is kept only when the station resolved to an imported line,
        // matching what MapRawStack does.
        var lineProfile = lineId.HasValue ? legacy.ProfileDistance : (double?)null;
        var globalProfile = legacy.TotalSurveyDistance;

        // Raw stacks used to average this instance
        var usedRawIds = raw.Select(r => legacyToNewRawId.TryGetValue(r.RawDataId, out var id) ? id : (long?)null).Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
        // Each gate records the same raw count, at least 1. With 4 raw stacks and 20 gates this
        // gives twenty 4s; with none it gives twenty 1s.
        var usedPoints = Enumerable.Repeat(Math.Max(1, raw.Count), gates.Count).ToList();

        return new StationStackTable
        {
            ProjectId = projectId,
            FileId = fileId,
            LineId = lineId,
            StationNumber = stationNumber,
            LineNumber = legacy.LineNumber,
            TransmitterMoment = moment,
            TransmitterOn = true,
            ReceiverChannel = channel,
            TxCurrent = meanCurrent,
            Time = legacy.Timestamp,
            Latitude = legacy.Latitude ?? 0,
            Longitude = legacy.Longitude ?? 0,
            Altitude = legacy.Elevation ?? 0,
            UtmX = legacy.UtmX,
            UtmY = legacy.UtmY,
            UtmZ = legacy.UtmZ ?? legacy.Elevation ?? 0,
            RxTxDistance = legacy.RxTxDistance,
            LineProfileCoordinate = lineProfile,
            GlobalProfileCoordinate = globalProfile,
            dBdt = gates,
            Std = std,
            UsedRawIds = usedRawIds,
            UsedPoints = usedPoints,
            Filtered = InUseToFilteringReasons(inUse, gates.Count),
        };
    }
    
    private async Task InsertInversionsAsync(IDatabaseService db, IReadOnlyList<LegacyInversionModel> models,
        IReadOnlyList<LegacyProfile> profiles, long projectId, IReadOnlyDictionary<int, long> lineIdsByNumber,
        StationImportMaps stationMaps, CancellationToken ct)
    {
        // With no models, no run is created, so the legacy profiles are not imported either.
        if (models.Count == 0) return;
        long? firstRunId = null;
        
        // Models sharing an inversion name form one run, whose start and finish times are the
        // earliest and latest model creation times.
        foreach (var group in models.GroupBy(m => m.InversionName))
        {
            var runId = await db.InsertAndReturnRowIdAsync(new InversionRunTable
            {
                ProjectId = projectId,
                InversionRunName = group.Key,
                InversionRunCreateAt = group.Min(m => m.CreatedAt),
                InversionRunFinishedAt = group.Max(m=> m.CreatedAt),
                InversionInput = "{}"u8.ToArray(),
                InversionOutput = "{}"u8.ToArray(),
                SortOrder = 0,
            }, ct);
            // first so the first profile stays active
            firstRunId ??= runId;
            // Computed again for each run, so every run starts its synthetic numbers at the same
            // value. If the highest imported station number is 57, stationless models get 1057,
            // 1058, and so on.
            var syntheticStationNumber = (stationMaps.NumbersByAveragedId.Values.DefaultIfEmpty(0).Max()) + 1000;

            foreach (var lineGroup in group.GroupBy(m => m.LineNumber))
            {
                // Models on a line that was not imported are stored without a LineId and without a
                // line profile coordinate.
                var hasLine = lineIdsByNumber.TryGetValue(lineGroup.Key, out var lineId);

                // Sorting by local distance makes the synthetic numbers increase along the
                // profile.
                foreach (var model in lineGroup.OrderBy(m => m.ProfileLocalDistance))
                {
                    // if broken or no station, we still want to keep the inversion result
                    var stationNumber = stationMaps.NumbersByAveragedId.TryGetValue(model.AverageDataId, out var at) ? at : syntheticStationNumber++;
                    // stationIds stays null when the model's station was not imported;
                    // MapStationModel and MapDatasets then use empty lists and zero station ids.
                    stationMaps.StationIdsByAveragedId.TryGetValue(model.AverageDataId, out var stationIds);
                    // A model sits where its station sits on the global profile; one without an
                    // imported station keeps its line distance there.
                    var globalProfile = stationMaps.GlobalProfileByAveragedId.TryGetValue(model.AverageDataId, out var stationGlobalProfile) ? stationGlobalProfile : model.ProfileLocalDistance;

                    await db.InsertAsync(MapStationModel(model, projectId, runId, hasLine ? lineId : null, stationNumber, stationIds, globalProfile), ct);
                }
            }
        }

        // only keep the first run profiles, reduces db size enormously
        if (firstRunId is not { } keepRunId) return;

        // Sort order follows the order of the legacy profile list, starting at 0.
        var profileOrder = 0;
        foreach (var profile in profiles)
        {
            await db.InsertAsync(new ProfileListTable
            {
                InversionRunId = keepRunId,
                ProfileName = profile.ProfileName,
                NModels = profile.NModels,
                NLayers = profile.NLayers,
                ProfileData = profile.ProfileData,
                GpsPoints = BuildProfileGpsPoints(profile.ProfileData, profile.ProfileName),
                SortOrder = profileOrder++,
            }, ct);
        }
    }

    private static StationModelTable MapStationModel(LegacyInversionModel model, long projectId, long runId, long? lineId, int stationNumber,
        IReadOnlyDictionary<MomentType, long>? momentStationIds, double globalProfile)
    {
        // Depths are running sums of the thicknesses, giving the bottom of each layer. Thicknesses
        // [2, 3, 5] give depths [2, 5, 10].
        var depths = new List<double>(model.Thickness.Count);
        var depth = 0d;
        foreach (var thickness in model.Thickness)
        {
            depth += thickness;
            depths.Add(depth);
        }

        // A missing depth of investigation or data fit is stored as 0.
        return new StationModelTable
        {
            ProjectId = projectId,
            InversionId = runId,
            LineId = lineId,
            StationNumber = stationNumber,
            LineNumber = model.LineNumber,
            UtmX = model.UtmX,
            UtmY = model.UtmY,
            UtmZ = model.UtmZ,
            DigitalElevation = model.Elevation,
            LineProfileCoordinate = lineId.HasValue ? model.ProfileLocalDistance : null,
            GlobalProfileCoordinate = globalProfile,
            // used stations only doesn't seem to be used at all but linking them seems useful
            UsedStations = momentStationIds is null ? [] : momentStationIds.Values.Distinct().ToList(),
            Resistivities = model.Resistivity.ToList(),
            Thicknesses = model.Thickness.ToList(),
            Depths = depths,
            DOI = model.Doi ?? 0,
            DataFit = model.DataFit ?? 0,
            Time = model.CreatedAt,
            ModelData = MapDatasets(model.DatasetsJson, momentStationIds)
        };
    }

    // legacy stores all that to app data, but the dataset is the same for all models so something to keep in mind
    private sealed class LegacyModelDatasetDto
    {
        /// <summary>
        /// System.Text.Json matches names case-sensitively by default, so these property names must
        /// match the legacy JSON keys exactly.
        /// </summary>
        public List<double>? InputData { get; init; }
        public List<double>? ForwardData { get; init; }
        public List<double>? InputSTD { get; init; }
        [JsonPropertyName("Time_Open")] public List<double>? TimeOpen { get; init; }
        [JsonPropertyName("Time_Close")] public List<double>? TimeClose { get; init; }
        /// <summary>
        /// Stored as a string and converted by LegacyMomentTypeToMoment, which throws if the value
        /// names neither moment.
        /// </summary>
        public string? MomentType { get; init; }
    }
    
    /// <summary>
    /// The shape written to ModelData, with JSON keys renamed from the legacy ones; each dataset is
    /// tied to the station row of its moment.
    /// </summary>
    private sealed class ModelDatasetDto
    {
        [JsonPropertyName("dBdt_Inp")] public required IReadOnlyList<double> DBdtInput { get; init; }
        [JsonPropertyName("Std_Inp")] public required IReadOnlyList<double> StdInput { get; init; }
        [JsonPropertyName("Time_Open")] public required IReadOnlyList<double> TimeOpen { get; init; }
        [JsonPropertyName("Time_Close")] public required IReadOnlyList<double> TimeClose { get; init; }
        [JsonPropertyName("dBdt_Fwr")] public required IReadOnlyList<double> Forward { get; init; }
        /// <summary>
        /// 0 when the model's station has no row for this moment.
        /// </summary>
        public long StationId { get; init; }
        public MomentType MomentType { get; init; }
    }
    
    // legacy does not store these, so I just make as default
    private static string MapDatasets(string legacyDatasetsJson, IReadOnlyDictionary<MomentType, long>? momentStationIds)
    {
        // Malformed JSON makes Deserialize throw a JsonException, which aborts the import
        // transaction.
        var legacyDatasets = JsonSerializer.Deserialize<List<LegacyModelDatasetDto>>(legacyDatasetsJson);

        if (legacyDatasets is null || legacyDatasets.Count == 0) return "[]";

        var datasets = legacyDatasets
            .Select(d =>
            {
                var moment = LegacyMomentTypeToMoment(d.MomentType);
                // Picks the station row whose moment matches the dataset's moment, otherwise 0.
                var stationId = momentStationIds is not null && momentStationIds.TryGetValue(moment, out var id) ? id : 0;
                return new ModelDatasetDto()
                {
                    DBdtInput = d.InputData ?? [],
                    StdInput = d.InputSTD ?? [],
                    TimeOpen = d.TimeOpen ?? [],
                    TimeClose = d.TimeClose ?? [],
                    Forward = d.ForwardData ?? [],
                    MomentType = moment,
                    StationId = stationId
                };
            })
            .ToList();

        return JsonSerializer.Serialize(datasets);
    }
    
    private static MomentType LegacyMomentTypeToMoment(string? legacyMomentType)
    {
        // "HM" is tested first, so a value containing both markers counts as high moment; a null
        // value throws.
        var isHigh = legacyMomentType?.Contains("HM", StringComparison.InvariantCultureIgnoreCase) ?? false;
        var isLow = legacyMomentType?.Contains("LM", StringComparison.InvariantCultureIgnoreCase) ?? false;

        if (isHigh) return MomentType.High;
        if (isLow) return MomentType.Low;

        throw new ArgumentException("legacy dataset MomentType is neither LM nor HM: " + legacyMomentType);
    }
    
    /// <summary>
    /// TargetCurrents lists the low-moment current before the high-moment current. Coil positions
    /// and loop length are padded or cut to fixed sizes by Fixed. The GPS offset is always zero.
    /// The one legacy gate shape is copied to both channels.
    /// </summary>
    private static ProtocolTable BuildProtocol(LegacyInstrumentSpecs specs, LegacyRxTxSpec spec, InstrumentType instrumentType, long projectId) => new()
        {
            ProjectId = projectId,
            ProtocolHash = spec.HeaderSignature ?? $"legacy-{spec.RxTxSpecsId}",
            ImportedAt = DateTime.UtcNow,
            InstrumentType = instrumentType,

            HighMomentGateOpenTimes = specs.HmGateOpenTime.ToList(),
            HighMomentGateCenterTimes = specs.HmGateCenterTime.ToList(),
            HighMomentGateCloseTimes = specs.HmGateCloseTime.ToList(),
            LowMomentGateOpenTimes = specs.LmGateOpenTime.ToList(),
            LowMomentGateCenterTimes = specs.LmGateCenterTime.ToList(),
            LowMomentGateCloseTimes = specs.LmGateCloseTime.ToList(),

            TargetCurrents = [specs.LmTargetCurrent, specs.HmTargetCurrent],
            UniStd = 0d,

            HighMomentWaveformTime = specs.HmWaveformTime.ToList(),
            LowMomentWaveformTime = specs.LmWaveformTime.ToList(),
            HighMomentWaveformAmplitude = specs.HmWaveformAmplitude.ToList(),
            LowMomentWaveformAmplitude = specs.LmWaveformAmplitude.ToList(),
            HighMomentPeriodTime = specs.HmWaveformPeriod,
            LowMomentPeriodTime = specs.LmWaveformPeriod,

            RxCoilPosition = Fixed(specs.RxCoilPosition, 3),
            TxCoilPosition = Fixed(specs.TxLoopPosition, 3),
            TxXYLength = Fixed(specs.TxLoopXyLength, 2),
            Gps0Position = new double[3],
            FilterCutOffs = specs.FilterCutOffs.ToArray(),

            GateShapeChannelA = specs.GateShape,
            GateShapeChannelAParameter1 = specs.GateShapeParameter1,
            GateShapeChannelB = specs.GateShape,
            GateShapeChannelBParameter1 = specs.GateShapeParameter1,

            TxCoilArea = specs.TxLoopArea,
            TxLoopTurns = specs.TxLoopTurns,
            HMCalibrationFactor = specs.HmDataFactor,
            LMCalibrationFactor = specs.LmDataFactor,
            LMGateTimeShift = specs.LmGateTimeShift,
            HMGateTimeShift = specs.HmGateTimeShift
        };
    
    private sealed class ProfileGeometryDto
    {
        /// <summary>
        /// Setter properties filled by System.Text.Json; keys are matched case-sensitively, so
        /// "UTMx" must match the profile JSON exactly.
        /// </summary>
        public double[]? UTMx { get; set; }
        public double[]? UTMy { get; set; }
        public double[]? Latitude { get; set; }
        public double[]? Longitude { get; set; }
        public double[]? Elevation { get; set; }
        public double[]? Distance { get; set; }
    }
    
    // in the legacy app these are saved in profile stable so we need to parse them and store
    // per point those where it had a valid gps coordinate
    private List<ProfileGpsPointData> BuildProfileGpsPoints(string profileData, string profileName)
    {
        // Blank profile data gives no points without logging; only unreadable JSON is logged.
        if (string.IsNullOrWhiteSpace(profileData)) return [];
        
        ProfileGeometryDto? geometry;
        try
        {
            geometry = JsonSerializer.Deserialize<ProfileGeometryDto>(profileData);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning("Could not read the GPS positions of legacy profile {ProfileName}; it will not be drawn on the map: {ErrorMessage}", profileName, ex.Message);
            return [];
        }

        var lat = geometry?.Latitude ?? [];
        var lng = geometry?.Longitude ?? [];
        var utmX = geometry?.UTMx ?? [];
        var utmY = geometry?.UTMy ?? [];
        var distance = geometry?.Distance ?? [];
        var elevation = geometry?.Elevation ?? [];

        // Only indices that have both latitude and longitude are used. With 3 latitudes and 2
        // longitudes, 2 points are considered.
        var count = Math.Min(lat.Length, lng.Length);

        var points = new List<ProfileGpsPointData>(count);
        for (var i = 0; i < count; i++)
        {
            // A point whose latitude and longitude are both 0 is skipped, since that is the value
            // a missing coordinate takes.
            if (lat[i] == 0 && lng[i] == 0) continue;
            // Distance, UTM and elevation arrays may be shorter than the coordinate arrays;
            // missing entries become 0.
            points.Add(new ProfileGpsPointData(
                i < distance.Length ? distance[i] : 0,
                lat[i],
                lng[i],
                i < utmX.Length ? utmX[i] : 0,
                i < utmY.Length ? utmY[i] : 0,
                i < elevation.Length ? elevation[i] : 0));
        }

        return points;
    }
    
    private int ComputeEpsg(LegacyInstrumentSpecs? specs, IReadOnlyList<LegacyRawStack> rawStacks)
    {
        // The zone stored in the specs wins; any exception from the conversion is logged and the
        // method falls back to the coordinates.
        if (specs is not null)
        {
            try
            {
                return CoordinateTransform.EPSGFromUTMZone(specs.UtmZone, specs.UtmZoneLetter);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Legacy UTM zone {UtmZone}{UtmZoneLetter} has no EPSG code; estimating it from the coordinates", specs.UtmZone, specs.UtmZoneLetter);
            }
        }

        // Latitudes and longitudes are filtered separately, so the two lists can have different
        // lengths; each median is taken over its own list.
        var lats = rawStacks.Where(r => r.Latitude.HasValue).Select(r => r.Latitude!.Value).ToList();
        var lons = rawStacks.Where(r => r.Longitude.HasValue).Select(r => r.Longitude!.Value).ToList();
        // Thrown inside the transaction before any row is inserted, so the import fails.
        if (lats.Count == 0 || lons.Count == 0) throw new ArgumentException("No coordinates found in database, cannot compute EPSG zone.");

        // The median keeps a few far-off positions from moving the estimate into another zone.
        return CoordinateTransform.EPSGZoneFromLatLng(Statistics.Median(lats), Statistics.Median(lons));
    }

    // both files transmit high & low moments, but the channels specify the moment and the receiver--e.g. LMa is a low moment
    // transmitter current for the low moment and the receiver is the first of two coils
    // so this returns both the receiver channel and the transmitter moment
    [SuppressMessage("Roslynator", "RCS1236:Use exception filter")]
    private static (MomentType moment, ChannelType channel) LegacyChannelToMomentAndChannel(string legacyChannel)
    {
        // "HM" is tested before "LM", so a channel containing both maps to high moment.
        var isHigh = legacyChannel.Contains("HM", StringComparison.InvariantCultureIgnoreCase);
        var isLow = legacyChannel.Contains("LM", StringComparison.InvariantCultureIgnoreCase);
        // Any 'b' or 'B' anywhere in the name selects channel B. "HMB" gives (High, B), and "LMa"
        // gives (Low, A).
        var isB = legacyChannel.Contains('B', StringComparison.InvariantCultureIgnoreCase) ? ChannelType.B : ChannelType.A;

        if (isHigh) return (MomentType.High, isB);
        if (isLow) return (MomentType.Low, isB);

        throw new ArgumentException("legacy channel does not contain either LM or HM: " + legacyChannel);
    }

    private static double[] Fixed(IReadOnlyList<double> source, int length)
    {
        // Shorter sources leave trailing zeros and longer ones are cut off. For [1, 2] and length
        // 3 the result is [1, 2, 0].
        var fixedSize = new double[length];
        for (var i = 0; i < length && i < source.Count; i++)
        {
            fixedSize[i] = source[i];
        }

        return fixedSize;
    }
}
