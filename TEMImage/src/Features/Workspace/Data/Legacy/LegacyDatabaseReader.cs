using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Text.Json;
using TEMImage.Features.Workspace.Domain.Entities.Legacy;
using TEMImage.Features.Workspace.Domain.Interfaces;

namespace TEMImage.Features.Workspace.Data.Legacy;

/// <summary>
/// Reads a legacy (.tei) workspace read-only: its project, instrument specs, survey lines, raw
/// and station stacks, inversion models and profiles. Gate values, flags and model layers are JSON
/// arrays in text columns; times are ISO 8601 text. The first project and specs row are used.
/// </summary>
public sealed class LegacyDatabaseReader : ILegacyDatabaseReader
{
    /// <summary>
    /// JSON keys match the properties whatever their case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public async Task<LegacyWorkspaceData> ReadAsync(string legacyPath, CancellationToken ct = default)
    {
        // Opened read-only, so reading never changes the legacy file.
        await using var connection = new SQLiteConnection($"Data Source={legacyPath};Version=3;Read Only=True;");
        await connection.OpenAsync(ct);

        // Ordered by Id and only the first row is used. Project is null when the table is absent
        // or empty.
        var projects = await ReadAsync(connection, "ProjectMetadata", "ProjectName, Description, SurveyArea, InstrumentType, CreatedAt", "Id", r =>
            new LegacyProject(r.GetString(0), Text(r, 1), Text(r, 2), Text(r, 3), Time(r, 4)), ct);

        // RxTxSpecsJson must hold a JSON object. A NULL column or a JSON null makes the whole read
        // fail.
        var specs = await ReadAsync(connection, "RxTxSpecs", "RxTxSpecsId, ProjectName, LineNumber, StbFilePath, StbFileName, RxTxSpecsJson, HeaderSignature, CreatedAt", "RxTxSpecsId", r =>
            new LegacyRxTxSpec(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetInt32(2), NullableText(r, 3), NullableText(r, 4),
                JsonSerializer.Deserialize<SpecsJson>(r.GetString(5), JsonOptions)!.ToSpecs(), Text(r, 6), Time(r, 7)), ct);

        return new LegacyWorkspaceData
        {
            Project = projects.FirstOrDefault()!,
            RxTxSpecs = specs.FirstOrDefault() ?? new LegacyRxTxSpec(0, string.Empty, null, null, null, null!, string.Empty, default),
            SurveyLines = await ReadAsync(connection, "SurveyLines", "LineNumber, StartTime, EndTime, StartUtmX, StartUtmY, EndUtmX, EndUtmY", "LineNumber", r =>
                new LegacySurveyLine(r.GetInt32(0), Time(r, 1), Time(r, 2), r.GetDouble(3), r.GetDouble(4), r.GetDouble(5), r.GetDouble(6)), ct),
            RawStacks = await ReadAsync(connection, "RawStackData", "RawDataId, LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, Channel, Current, GateIndex, VoltageValues, VoltageValuesSTD, InUseFlag, RxTxDistance, RxTxDistanceBField, RxCoilHeight, TxCoilHeight, speed, TxTemp, AuxGpsLatitude, AuxGpsLongitude, AuxGpsElevation, ProfileDistance, TotalSurveyDistance", "RawDataId", r =>
                new LegacyRawStack(r.GetInt64(0), r.GetInt32(1), r.GetString(2), r.GetDouble(3), r.GetDouble(4), Number(r, 5), Number(r, 6),
                    Number(r, 7), Number(r, 8), Time(r, 9), r.GetString(10), r.GetDouble(11), Array<int>(r, 12), Array<double>(r, 13),
                    Array<double>(r, 14), Array<int>(r, 15), r.GetDouble(16), r.GetDouble(17), r.GetDouble(18), r.GetDouble(19),
                    r.GetDouble(20), r.GetDouble(21), Number(r, 22), Number(r, 23), Number(r, 24), r.GetDouble(25), r.GetDouble(26)), ct),
            StationStacks = await ReadAsync(connection, "StationStackData", "AveragedDataId, LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, LM_VoltageValues, HM_VoltageValues, LM_VoltageValues_STD, HM_VoltageValues_STD, LM_InUseFlags, HM_InUseFlags, RxTxDistance, ProfileDistance, TotalSurveyDistance", "AveragedDataId", r =>
                new LegacyStationStack(r.GetInt64(0), r.GetInt32(1), r.GetString(2), r.GetDouble(3), r.GetDouble(4), Number(r, 5), Number(r, 6),
                    Number(r, 7), Number(r, 8), Time(r, 9), Array<double>(r, 10), Array<double>(r, 11), Array<double>(r, 12),
                    Array<double>(r, 13), Array<int>(r, 14), Array<int>(r, 15), r.GetDouble(16), r.GetDouble(17), r.GetDouble(18)), ct),
            InversionModels = await ReadAsync(connection, "InversionModel", "InversionID, InversionName, LineNumber, AverageDataID, UTMx, UTMy, UTMz, Elevation, Latitude, Longitude, DOI, DataFit, Resistivity, Thickness, Datasets, ProfileLocalDistance, CreatedAt", "InversionID", r =>
                new LegacyInversionModel(r.GetInt64(0), r.GetString(1), r.GetInt32(2), r.GetInt64(3), r.GetDouble(4), r.GetDouble(5),
                    r.GetDouble(6), Number(r, 7), r.GetDouble(8), r.GetDouble(9), Number(r, 10), Number(r, 11), Array<double>(r, 12),
                    Array<double>(r, 13), r.GetString(14), r.GetDouble(15), Time(r, 16)), ct),
            Profiles = await ReadAsync(connection, "ProfilesJson", "ID, ProfileName, NModels, NLayers, ProfileData", "ID", r =>
                new LegacyProfile(r.GetInt64(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3), r.GetString(4)), ct),
        };
    }

    /// <summary>A table the legacy file does not hold reads as empty.</summary>
    private static async Task<IReadOnlyList<T>> ReadAsync<T>(SQLiteConnection connection, string table, string columns,
        string orderBy, Func<DbDataReader, T> map, CancellationToken ct)
    {
        // A table absent from sqlite_master reads as no rows, so a file that lacks some tables
        // still loads.
        using var exists = connection.CreateCommand();
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name";
        exists.Parameters.AddWithValue("@name", table);
        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
        if ((long)(await exists.ExecuteScalarAsync(ct) ?? 0L) == 0)
            return [];

        using var command = connection.CreateCommand();
        // Table and column names are identifiers, which cannot be SQL parameters. They are spliced
        // in, so only the fixed names in ReadAsync above are passed.
        command.CommandText = $"SELECT {columns} FROM {table} ORDER BY {orderBy}";
        await using var reader = await command.ExecuteReaderAsync(ct);
        var rows = new List<T>();
        // map runs against the live reader. It must read every column it needs before the next
        // ReadAsync moves on.
        while (await reader.ReadAsync(ct))
            rows.Add(map(reader));
        return rows;
    }

    /// <summary>
    /// NULL reads as an empty string. NullableText below keeps NULL apart from empty.
    /// </summary>
    private static string Text(DbDataReader r, int i) => r.IsDBNull(i) ? string.Empty : r.GetString(i);

    private static string? NullableText(DbDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    private static double? Number(DbDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);

    /// <summary>
    /// NULL reads as default(DateTime). Text with no offset is taken as UTC; text with an offset is
    /// converted, so 12:00 at +02:00 becomes 10:00 UTC.
    /// </summary>
    private static DateTime Time(DbDataReader r, int i)
        => r.IsDBNull(i)
            ? default
            : DateTime.Parse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// NULL and a JSON null both give an empty list. Malformed JSON throws.
    /// </summary>
    private static IReadOnlyList<T> Array<T>(DbDataReader r, int i)
        => r.IsDBNull(i) ? [] : JsonSerializer.Deserialize<List<T>>(r.GetString(i), JsonOptions) ?? [];

    /// <summary>The instrument specs as the legacy program stored them in RxTxSpecsJson.</summary>
    private sealed class SpecsJson
    {
        /// <summary>
        /// A key missing from the JSON leaves its default: empty string, empty array or zero.
        /// </summary>
        public string InstrumentType { get; set; } = string.Empty;
        public double[] RxCoilXYZPos { get; set; } = [];
        public double[] TxLoopXYZPos { get; set; } = [];
        public double[] TxLoopXYlength { get; set; } = [];
        public int NTurnsTxLoop { get; set; }
        public double TxLoopArea { get; set; }
        public double LM_Tx_TargetCurrent { get; set; }
        public double HM_Tx_TargetCurrent { get; set; }
        public double LMWaveformPeriod { get; set; }
        public double HMWaveformPeriod { get; set; }
        public int GateShape { get; set; }
        public double GateShapePar1 { get; set; }
        public double[] LMWaveformTime { get; set; } = [];
        public double[] LMWaveformAmplitude { get; set; } = [];
        public double[] HMWaveformTime { get; set; } = [];
        public double[] HMWaveformAmplitude { get; set; } = [];
        public double[] LPFilter_1order { get; set; } = [];
        public double LM_DataFactor { get; set; }
        public double HM_DataFactor { get; set; }
        public double[] LM_GateOpenTime { get; set; } = [];
        public double[] LM_GateCloseTime { get; set; } = [];
        public double[] LM_GateCentreTime { get; set; } = [];
        public double[] HM_GateOpenTime { get; set; } = [];
        public double[] HM_GateCloseTime { get; set; } = [];
        public double[] HM_GateCentreTime { get; set; } = [];
        public double LM_GateTimeShift { get; set; }
        public double HM_GateTimeShift { get; set; }
        public int UTMZone { get; set; }
        public string UTMZoneLetter { get; set; } = string.Empty;

        /// <summary>
        /// Only the first character of UTMZoneLetter is kept. An empty letter becomes a space.
        /// </summary>
        public LegacyInstrumentSpecs ToSpecs() => new(
            InstrumentType,
            LM_GateOpenTime, LM_GateCentreTime, LM_GateCloseTime,
            HM_GateOpenTime, HM_GateCentreTime, HM_GateCloseTime,
            LMWaveformTime, LMWaveformAmplitude, LMWaveformPeriod,
            HMWaveformTime, HMWaveformAmplitude, HMWaveformPeriod,
            LM_Tx_TargetCurrent, HM_Tx_TargetCurrent,
            LM_DataFactor, HM_DataFactor,
            LM_GateTimeShift, HM_GateTimeShift,
            RxCoilXYZPos, TxLoopXYZPos, TxLoopXYlength, NTurnsTxLoop, TxLoopArea,
            LPFilter_1order, GateShape, GateShapePar1, UTMZone,
            UTMZoneLetter.Length > 0 ? UTMZoneLetter[0] : ' ');
    }
}
