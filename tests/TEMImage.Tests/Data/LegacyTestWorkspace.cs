/*
 * Builds, with System.Data.SQLite, a small workspace file in the older program's schema for the
 * legacy import tests. Write creates the seven tables and fills the project, one line, one station
 * and one model from a single multi-statement script. It then adds the instrument specs through a
 * bound parameter and four raw stacks in a loop. The raw rows and the station carry line and
 * survey distances 500 m apart. The station row gets id 1 because it is the first row in its
 * table, and the model's AverageDataID points at it.
 */
using System.Data.SQLite;

namespace TEMImage.Tests.Data;

/// <summary>
/// A workspace as the older program wrote it: its project, instrument specs as JSON, one survey
/// line with two low- and two high-moment raw stacks, one station and one inverted model. The line
/// starts 500 m into the survey, so its line distances differ from its global ones.
/// </summary>
public static class LegacyTestWorkspace
{
    /// <summary>
    /// Instrument specs as the older program stored them: tTEM with target currents 3 and 30 for
    /// the low and high moment, two gates per moment, and UTM zone 32 with band letter V, which the
    /// import test checks as the project's EPSG code.
    /// </summary>
    private const string Specs = """
        {"InstrumentType":"tTEM","RxCoilXYZPos":[-9.28,0,2],"TxLoopXYZPos":[0,0,0.5],"TxLoopXYlength":[4,2],
         "NTurnsTxLoop":1,"TxLoopArea":8,"LM_Tx_TargetCurrent":3,"HM_Tx_TargetCurrent":30,"LMWaveformPeriod":0.001,
         "HMWaveformPeriod":0.002,"GateShape":0,"GateShapePar1":0,"LMWaveformTime":[-0.0009,0],"LMWaveformAmplitude":[0,1],
         "HMWaveformTime":[-0.0018,0],"HMWaveformAmplitude":[0,1],"LPFilter_1order":[300000],"LM_DataFactor":1,"HM_DataFactor":1,
         "LM_GateOpenTime":[1e-5,2e-5],"LM_GateCloseTime":[2e-5,3e-5],"LM_GateCentreTime":[1.5e-5,2.5e-5],
         "HM_GateOpenTime":[4e-5,8e-5],"HM_GateCloseTime":[8e-5,1.6e-4],"HM_GateCentreTime":[6e-5,1.2e-4],
         "LM_GateTimeShift":0,"HM_GateTimeShift":0,"UTMZone":32,"UTMZoneLetter":"V"}
        """;

    /// <summary>
    /// Writes the legacy workspace into the SQLite file at path. The caller gives a fresh path,
    /// because the plain CREATE TABLE statements fail on tables that already exist.
    /// </summary>
    public static void Write(string path)
    {
        // The connection is disposed when Write returns, so the file is closed before a test reads
        // it.
        using var connection = new SQLiteConnection($"Data Source={path};Version=3;");
        connection.Open();
        // One command runs the whole script, statement after statement. The station keeps both
        // moments in one row: its HM_InUseFlags [1,0] switch the second high-moment gate off. Its
        // ProfileDistance 10 against TotalSurveyDistance 510 puts the line's start 500 m into the
        // survey. The model has two resistivities and one thickness, as a two-layer model with one
        // boundary.
        Execute(connection, """
            CREATE TABLE ProjectMetadata (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProjectName TEXT UNIQUE NOT NULL, Description TEXT,
                SurveyArea TEXT, InstrumentType TEXT, CreatedAt TEXT NOT NULL);
            CREATE TABLE RxTxSpecs (RxTxSpecsId INTEGER PRIMARY KEY AUTOINCREMENT, ProjectName TEXT NOT NULL, LineNumber INTEGER,
                StbFilePath TEXT, StbFileName TEXT, RxTxSpecsJson TEXT NOT NULL, HeaderSignature TEXT, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);
            CREATE TABLE SurveyLines (LineId INTEGER PRIMARY KEY AUTOINCREMENT, LineNumber INTEGER UNIQUE NOT NULL, StartTime TEXT NOT NULL,
                EndTime TEXT NOT NULL, StartUtmX REAL NOT NULL, StartUtmY REAL NOT NULL, EndUtmX REAL NOT NULL, EndUtmY REAL NOT NULL);
            CREATE TABLE RawStackData (RawDataId INTEGER PRIMARY KEY AUTOINCREMENT, LineNumber INTEGER NOT NULL, StationId TEXT NOT NULL,
                UtmX REAL NOT NULL, UtmY REAL NOT NULL, UtmZ REAL, Latitude REAL, Longitude REAL, Elevation REAL, Timestamp TEXT NOT NULL,
                Channel TEXT NOT NULL, Current REAL NOT NULL, TxTemp REAL NOT NULL DEFAULT 0, speed REAL NOT NULL DEFAULT 0, GateIndex TEXT NOT NULL,
                VoltageValues TEXT NOT NULL, VoltageValuesSTD TEXT, InUseFlag TEXT NOT NULL, RxTxDistance REAL NOT NULL,
                RxTxDistanceBField REAL NOT NULL DEFAULT 0, RxCoilHeight REAL NOT NULL, TxCoilHeight REAL NOT NULL, AuxGpsLatitude REAL,
                AuxGpsLongitude REAL, AuxGpsElevation REAL, ProfileDistance REAL NOT NULL DEFAULT 0, TotalSurveyDistance REAL NOT NULL DEFAULT 0);
            CREATE TABLE StationStackData (AveragedDataId INTEGER PRIMARY KEY AUTOINCREMENT, LineNumber INTEGER NOT NULL, StationId TEXT NOT NULL,
                UtmX REAL NOT NULL, UtmY REAL NOT NULL, UtmZ REAL, Latitude REAL, Longitude REAL, Elevation REAL, Timestamp TEXT NOT NULL,
                LM_VoltageValues TEXT NOT NULL, HM_VoltageValues TEXT NOT NULL, LM_VoltageValues_STD TEXT, HM_VoltageValues_STD TEXT,
                LM_InUseFlags TEXT NOT NULL, HM_InUseFlags TEXT NOT NULL, ProfileDistance REAL NOT NULL DEFAULT 0,
                TotalSurveyDistance REAL NOT NULL DEFAULT 0, RxTxDistance REAL NOT NULL DEFAULT 0);
            CREATE TABLE InversionModel (InversionID INTEGER PRIMARY KEY AUTOINCREMENT, InversionName TEXT NOT NULL, LineNumber INTEGER NOT NULL,
                AverageDataID INTEGER NOT NULL, UTMx REAL NOT NULL, UTMy REAL NOT NULL, UTMz REAL NOT NULL, Elevation REAL, Latitude REAL NOT NULL,
                Longitude REAL NOT NULL, DOI REAL, DataFit REAL, Resistivity TEXT, Thickness TEXT, Datasets TEXT NOT NULL,
                ProfileLocalDistance REAL NOT NULL DEFAULT 0, CreatedAt TEXT NOT NULL);
            CREATE TABLE ProfilesJson (ID INTEGER PRIMARY KEY AUTOINCREMENT, ProfileName TEXT NOT NULL, NModels INTEGER NOT NULL DEFAULT 0,
                NLayers INTEGER NOT NULL DEFAULT 0, ProfileData TEXT NOT NULL);
            INSERT INTO ProjectMetadata (ProjectName, Description, SurveyArea, InstrumentType, CreatedAt)
                VALUES ('Fjord survey', '', 'Fjord', 'tTEM', '2021-06-01T08:00:00Z');
            INSERT INTO SurveyLines (LineNumber, StartTime, EndTime, StartUtmX, StartUtmY, EndUtmX, EndUtmY)
                VALUES (101, '2021-06-01T09:00:00Z', '2021-06-01T09:10:00Z', 500000, 6200000, 500100, 6200000);
            INSERT INTO StationStackData (LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp,
                LM_VoltageValues, HM_VoltageValues, LM_VoltageValues_STD, HM_VoltageValues_STD, LM_InUseFlags, HM_InUseFlags,
                ProfileDistance, TotalSurveyDistance, RxTxDistance)
                VALUES (101, 'S1', 500010, 6200000, 12, 55.94, 9.0, 12, '2021-06-01T09:00:01Z', '[1e-6,1e-7]', '[1e-7,1e-8]',
                '[1e-8,1e-9]', '[1e-9,1e-10]', '[1,1]', '[1,0]', 10, 510, 9.28);
            INSERT INTO InversionModel (InversionName, LineNumber, AverageDataID, UTMx, UTMy, UTMz, Elevation, Latitude, Longitude, DOI, DataFit,
                Resistivity, Thickness, Datasets, ProfileLocalDistance, CreatedAt)
                VALUES ('Run 1', 101, 1, 500010, 6200000, 12, 12, 55.94, 9.0, 80, 1.1, '[20,200]', '[15]',
                '[{"MomentType":"LM","InputData":[1e-6,1e-7],"ForwardData":[1e-6,1e-7]}]', 10, '2021-06-02 10:00:00');
            """);

        // The specs row belongs to the project and to no line, so LineNumber, StbFilePath and
        // StbFileName stay null.
        using var specs = connection.CreateCommand();
        specs.CommandText = """
            INSERT INTO RxTxSpecs (ProjectName, RxTxSpecsJson, HeaderSignature, CreatedAt, UpdatedAt)
            VALUES ('Fjord survey', @json, 'ABC', '2021-06-01T08:00:00Z', '2021-06-01T08:00:00Z')
            """;
        // The JSON goes in as a parameter, so its text needs no quoting inside the SQL.
        specs.Parameters.AddWithValue("@json", Specs);
        specs.ExecuteNonQuery();

        // Four raw stacks on station S1 alternate by i: even i gives an LMa row at current 3 and
        // odd i an HMa row at current 30, two of each. For i = 2 the row sits at UtmX 500011,
        // second 2 of its timestamp, ProfileDistance 10 and TotalSurveyDistance 510. The
        // single-digit seconds hold only while i stays below 10.
        for (int i = 0; i < 4; i++)
        {
            Execute(connection, $"""
                INSERT INTO RawStackData (LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, Channel, Current,
                    GateIndex, VoltageValues, VoltageValuesSTD, InUseFlag, RxTxDistance, RxCoilHeight, TxCoilHeight, ProfileDistance, TotalSurveyDistance)
                VALUES (101, 'S1', {500005 + 3 * i}, 6200000, 12, 55.94, 9.0, 12, '2021-06-01T09:00:0{i}Z', '{(i % 2 == 0 ? "LMa" : "HMa")}',
                    {(i % 2 == 0 ? 3 : 30)}, '[0,1]', '[1e-6,1e-7]', '[1e-8,1e-9]', '[1,1]', 9.28, 2, 0.5, {8 + i}, {508 + i})
                """);
        }
    }

    /// <summary>
    /// Runs sql on connection without reading any result. The command is disposed each time, and
    /// the connection stays open for the caller.
    /// </summary>
    private static void Execute(SQLiteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
