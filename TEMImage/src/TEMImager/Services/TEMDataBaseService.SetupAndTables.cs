/*
 * Creates and migrates the SQLite database that holds TEM survey lines, raw and station-averaged
 * stack data, Rx/Tx specs, inversion models, profiles, project metadata and a single JSON row of
 * user settings. The constructor only builds a connection string and creates the folder.
 * InitializeTemDatabaseAsync then opens one connection and runs these steps in order: create
 * missing tables, add columns that older files lack, backfill RxTxSpecsId, and create indexes
 * last. Every public method opens and disposes its own connection from the shared connection
 * string. OnSqlError turns a failure into LastSqlErrorMessage and raises SqlErrorOccurred.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite; // <-- NuGet: System.Data.SQLite.Core
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OxyPlot;
using PathLib = System.IO.Path;

namespace TEMImager.Services
{
    public partial class TEMDataBaseService : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Built once in the constructor and never changed afterwards, so every connection opened
        /// later uses the same journal, sync, cache and timeout settings.
        /// </summary>
        private readonly string _connectionString;
        private readonly string _databasePath;
        /// <summary>
        /// Selects the journal mode when the connection string is built; the value has no further
        /// effect after construction.
        /// </summary>
        private readonly bool _useWal;
        private bool _disposed;

        /// <summary>
        /// Written only by OnSqlError, and each new error overwrites it, so it holds the most
        /// recent formatted message.
        /// </summary>
        public string LastSqlErrorMessage { get; private set; }
        /// <summary>
        /// Raised after LastSqlErrorMessage is set, so a handler can read either one; an exception
        /// thrown by a handler is swallowed inside OnSqlError.
        /// </summary>
        public event EventHandler<SqlErrorEventArgs> SqlErrorOccurred;

        // Public accessor for the database path
        public string DatabasePath => _databasePath;
        
        // Database integrity status properties
        private string _lastIntegrityResult = string.Empty;
        private string _lastQuickCheckResult = string.Empty;

        /// <summary>
        /// Nothing here opens the database, so a bad or locked file surfaces only when a method
        /// first opens a connection.
        /// </summary>
        public TEMDataBaseService(string databasePath, bool useWal = false)
        {
            // A blank or whitespace path is rejected before any path handling, so the directory
            // logic below never receives an empty string.
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("Database path must not be empty.", nameof(databasePath));

            _databasePath = databasePath;
            _useWal = useWal;

            // For a bare file name such as "tem.db", GetDirectoryName gives an empty string, no
            // folder is created, and the file resolves against the current directory.
            var dir = PathLib.GetDirectoryName(_databasePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Minimal connection string
            // - WAL is safer for write-heavy workloads
            // - BusyTimeout helps transient locks
            if (_useWal)
            {
                // In SQLite a negative Cache Size counts kibibytes rather than pages, so -20000
                // means about 20000 KiB. BusyTimeout=5000 lets a statement wait up to five seconds
                // on a locked database before it fails. WAL is paired with Synchronous=NORMAL,
                // which syncs less often than FULL.
                _connectionString =
                    $"Data Source={_databasePath};Version=3;" +
                    "Journal Mode=WAL;" +
                    "Synchronous=NORMAL;" +
                    "Temp Store=MEMORY;" +
                    "Cache Size=-20000;" +   // ~20000 KB cache
                    "BusyTimeout=5000;";
            }
            else
            {
                // Rollback-journal mode: the journal file is deleted after each commit, and FULL
                // syncs to disk on every commit; cache, temp store and timeout match the WAL
                // branch.
                _connectionString =
                    $"Data Source={_databasePath};Version=3;" +
                    "Journal Mode=DELETE;" +
                    "Synchronous=FULL;" +
                    "Temp Store=MEMORY;" +
                    "Cache Size=-20000;" +
                    "BusyTimeout=5000;";
            }
        }

        // ---------------------------------------------------------------
        // New utility – ISO 8601 UTC parse
        // ---------------------------------------------------------------
        private static DateTime ParseUtc(string s)
        {
            // Blank input yields DateTime.MinValue tagged as UTC instead of an exception, so
            // callers must treat that value as "no timestamp".
            if (string.IsNullOrWhiteSpace(s))
                return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

            // ISO UTC uses either "Z" at the end or just a naïve string (assumed UTC)
            bool hasZ = s.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            // Trace: for "2025-10-06T12:34:56" the last '-' is at index 7 and 'T' at 10, so
            // hasOffset is false. For "...T12:34:56-05:00" the last '-' comes after 'T', so it is
            // true. With no 'T', IndexOf returns -1, so a value like "2025-10-06 12:34:56" also
            // counts as having an offset and goes to the DateTimeOffset branch, where
            // AssumeUniversal still reads it as UTC.
            bool hasOffset = !hasZ && (s.Contains("+") || s.LastIndexOf('-') > s.IndexOf('T')); // naïve check

            // An exception from either branch leads to a second DateTimeOffset.Parse in the catch.
            // If that one also fails, its FormatException leaves the method, so non-blank input
            // that cannot be parsed throws rather than returning a default.
            try
            {
                // AdjustToUniversal shifts explicit offsets into UTC: "2025-10-06T12:34:56+03:00"
                // becomes 09:34:56 UTC.
                if (hasZ || hasOffset)
                {
                    // Works for "2025-10-06T12:34:56Z" and "...+03:00"
                    var dto = DateTimeOffset.Parse(s, CultureInfo.InvariantCulture,
                                                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    return dto.UtcDateTime; // Kind = Utc
                }
                else
                {
                    // No timezone -> assume UTC
                    var dt = DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.None);
                    // The clock value is kept as parsed and only relabelled as UTC; no time-zone
                    // conversion happens in this branch.
                    return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                }
            }
            catch
            {
                // Last resort: treat as ISO without 'T' or with spaces
                var dto = DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return dto.UtcDateTime;
            }
        }

        // Ready database structure
        public async Task InitializeTemDatabaseAsync()
        {
            // One connection serves every creation, migration and index step. No transaction is
            // opened, so each statement commits on its own, and a failure partway leaves the
            // earlier steps applied.
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync();

            // 1. SurveyLines Table - Container
            await CreateSurveyLinesTableAsync(connection);

            // 2. RxTxSpecs Table - Link to SurveyLines (create BEFORE RawStackData and StationStackData)
            await CreateRxTxSpecsTableAsync(connection);

            // 3. RawStackData Table - Link to SurveyLines
            await CreateRawStackDataTableAsync(connection);

            // 4. AveragedTimeGateData Table - Link to SurveyLines
            await CreateStationStackDataTableAsync(connection);

            // 5. NEW: InversionModel Table - Extended ModelFile Structure
            await CreateInversionModelTableAsync(connection);
            // 6. ProfilesJson Table - Macro data storage
            await CreateProfilesJsonTableAsync(connection);
            // 7. UserSettings Table (JSON) - single row storage
            await CreateUserSettingsJsonTableAsync(connection);
            
            // 8. ProjectMetadata Table - Project-level metadata (alternative to JSON files)
            await CreateProjectMetadataTableAsync(connection);

            // Add new columns if they don't exist (for backward compatibility)
            await EnsureColumnExistsAsync(connection, "RawStackData", "TotalSurveyDistance", "REAL NOT NULL DEFAULT 0");
            // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so columns added to
            // the CREATE statements never reach older files; these calls add them. On a fresh
            // database the columns already exist and each call does nothing. SQLite accepts ADD
            // COLUMN ... NOT NULL only with a non-null default, which is why these carry DEFAULT 0
            // and existing rows read 0.
            await EnsureColumnExistsAsync(connection, "StationStackData", "TotalSurveyDistance", "REAL NOT NULL DEFAULT 0");
            
            // Add new gate timing columns
            await EnsureColumnExistsAsync(connection, "RawStackData", "RxTxDistanceBField", "REAL NOT NULL DEFAULT 0");
            await EnsureColumnExistsAsync(connection, "RawStackData", "RxTxDistanceGPSBased", "REAL NOT NULL DEFAULT 0");
            await EnsureColumnExistsAsync(connection, "StationStackData", "RxTxDistanceBField", "REAL NOT NULL DEFAULT 0");
            await EnsureColumnExistsAsync(connection, "StationStackData", "RxTxDistanceGPSBased", "REAL NOT NULL DEFAULT 0");
            
            // Add RxTxSpecsId columns directly to data tables
            // This links each data point to the specific STB version it was collected with
            await EnsureColumnExistsAsync(connection, "RawStackData", "RxTxSpecsId", "INTEGER");
            // The column is added without a default, so existing rows hold NULL. It must exist
            // before the backfill runs, because the backfill's UPDATE would otherwise fail and its
            // error would be swallowed.
            await EnsureColumnExistsAsync(connection, "StationStackData", "RxTxSpecsId", "INTEGER");
            
            // Backfill: set RxTxSpecsId to most recent STB spec for existing data without it
            await BackfillRxTxSpecsIdAsync(connection);

            // Add HeaderSignature column if it doesn't exist (for RxTxSpecs header fingerprinting)
            await EnsureColumnExistsAsync(connection, "RxTxSpecs", "HeaderSignature", "TEXT");
            
            // Add GPS data columns to RawStackData
            await EnsureColumnExistsAsync(connection, "RawStackData", "AuxGpsLatitude", "REAL");
            // The GPS columns have no default and allow NULL, so migrated rows read NULL rather
            // than 0.
            await EnsureColumnExistsAsync(connection, "RawStackData", "AuxGpsLongitude", "REAL");
            await EnsureColumnExistsAsync(connection, "RawStackData", "AuxGpsElevation", "REAL");
            await EnsureColumnExistsAsync(connection, "StationStackData", "AuxGpsLatitude", "REAL");
            await EnsureColumnExistsAsync(connection, "StationStackData", "AuxGpsLongitude", "REAL");
            await EnsureColumnExistsAsync(connection, "StationStackData", "AuxGpsElevation", "REAL");

            // Add TX-related columns to RawStackData
            await EnsureColumnExistsAsync(connection, "RawStackData", "Voltage_out", "REAL NOT NULL DEFAULT 0");
            await EnsureColumnExistsAsync(connection, "RawStackData", "Voltage_in", "REAL NOT NULL DEFAULT 0");
            await EnsureColumnExistsAsync(connection, "RawStackData", "TxTemp", "REAL NOT NULL DEFAULT 0");
            await EnsureColumnExistsAsync(connection, "RawStackData", "speed", "REAL NOT NULL DEFAULT 0");
            
            // Add GPS coordinates to InversionModel for LDBPreviewDialog
            await EnsureColumnExistsAsync(connection, "InversionModel", "Latitude", "REAL");
            // On older files these are added as plain nullable REAL, so migrated rows hold NULL
            // there even though a freshly created table declares them NOT NULL.
            await EnsureColumnExistsAsync(connection, "InversionModel", "Longitude", "REAL");
            // Runs after all migrations so that ColumnExistsAsync sees the newly added RxTxSpecsId
            // columns and the matching indexes get created.
            await CreateIndexesAsync(connection);
        }

        // ---------------- SQL ERROR HANDLING ----------------
        private void OnSqlError(string sql, IEnumerable<SQLiteParameter> parameters, Exception ex)
        {
            // Everything is wrapped in a try so that reporting an error can never throw a second
            // exception into the caller's own error path.
            try
            {
                // Example: parameters @Id=5 and @Name=null give "@Id=5, @Name=NULL". DBNull is
                // printed as NULL too, and a null parameter list leaves the Params part empty.
                var paramText = parameters != null
                    ? string.Join(", ", parameters.Select(p => $"{p.ParameterName}={(p.Value == null || p.Value == DBNull.Value ? "NULL" : p.Value)}"))
                    : null;

                // Only an SQLiteException supplies a code; for any other exception the
                // parenthesised code is left out, e.g. an ErrorCode of 1 gives "SQLite error (1):
                // ..." while other exceptions give "SQLite error: ...".
                var code = ex is SQLiteException se ? (int?)se.ErrorCode : null;
                var message = $"SQLite error{(code.HasValue ? $" ({code})" : string.Empty)}: {ex.Message}\nSQL: {sql}\nParams: {paramText}";
                LastSqlErrorMessage = message;
                // The null-conditional call skips raising the event when nothing is subscribed.
                SqlErrorOccurred?.Invoke(this, new SqlErrorEventArgs(message, sql, paramText, code));
            }
            catch
            {
                // Avoid throwing from error handler
            }
        }

        private async Task EnableJsonExtensionAsync(SQLiteConnection connection)
        {
            await Task.CompletedTask;
        }

        // ---------------- UserSettingsJson TABLE ----------------
        private async Task CreateUserSettingsJsonTableAsync(SQLiteConnection connection)
        {
            // CHECK (Id = 1) means the table can hold at most one row, and the json_valid check
            // makes SQLite reject any write whose text is not well-formed JSON.
            const string sql = @"
                CREATE TABLE IF NOT EXISTS UserSettingsJson (
                    Id INTEGER PRIMARY KEY CHECK (Id = 1),
                    SettingsJson TEXT NOT NULL CHECK (json_valid(SettingsJson))
                );";
            await using var cmd = new SQLiteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();

            // Ensure there is exactly one row (id=1). If missing, insert current defaults.
            const string checkSql = "SELECT COUNT(1) FROM UserSettingsJson WHERE Id = 1;";
            await using var check = new SQLiteCommand(checkSql, connection);
            // COUNT always returns exactly one row, so the scalar is never null here and the
            // conversion cannot fail on a missing result.
            var exists = Convert.ToInt32(await check.ExecuteScalarAsync()) > 0;
            if (!exists)
            {
                // The default row is seeded from the current UserSettings.Instance, and only when
                // no row exists, so saved settings are never overwritten by startup. The same
                // OxyColor converter is used when reading and saving, so colours survive the round
                // trip.
                var json = JsonConvert.SerializeObject(UserSettings.Instance, Formatting.None, new JsonSerializerSettings { Converters = new List<JsonConverter> { new OxyColorJsonConverter() } });
                const string insertSql = "INSERT INTO UserSettingsJson (Id, SettingsJson) VALUES (1, @json);";
                await using var ins = new SQLiteCommand(insertSql, connection);
                ins.Parameters.AddWithValue("@json", json);
                await ins.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns null when there is no row, when the value is SQL NULL or blank, or when
        /// deserialization throws. Errors from opening the connection or running the query, such as
        /// a missing table, are not caught and reach the caller.
        /// </summary>
        public async Task<UserSettings?> GetUserSettingsAsync()
        {
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync();
            const string sql = "SELECT SettingsJson FROM UserSettingsJson WHERE Id = 1 LIMIT 1;";
            await using var cmd = new SQLiteCommand(sql, connection);
            var result = await cmd.ExecuteScalarAsync();
            if (result == null || result == DBNull.Value) return null;
            var json = Convert.ToString(result) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new OxyColorJsonConverter());
                return JsonConvert.DeserializeObject<UserSettings>(json, settings);
            }
            catch
            {
                return null;
            }
        }

        public async Task SaveUserSettingsAsync(UserSettings userSettings)
        {
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync();
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new OxyColorJsonConverter());
            var json = JsonConvert.SerializeObject(userSettings, Formatting.None, settings);
            // INSERT OR REPLACE on Id 1 either creates the single row or replaces it entirely.
            // Nothing is merged, so every setting in the stored JSON comes from the object passed
            // in.
            const string sql = "INSERT OR REPLACE INTO UserSettingsJson (Id, SettingsJson) VALUES (1, @json);";
            await using var cmd = new SQLiteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@json", json);
            await cmd.ExecuteNonQueryAsync();
        }
        
        /// <summary>
        /// Backfill RxTxSpecsId column: set to most recent STB spec for rows where RxTxSpecsId is NULL
        /// </summary>
        private async Task BackfillRxTxSpecsIdAsync(SQLiteConnection connection)
        {
            // Any failure ends the backfill silently. Because there is no transaction,
            // RawStackData can already be updated when the StationStackData update fails.
            try
            {
                // Get the most recent RxTxSpecsId
                long latestId = 0;
                // "Most recent" comes from ordering the UpdatedAt text. ISO 8601 strings in a
                // single fixed format sort chronologically as text, and when timestamps tie,
                // SQLite may return either row.
                using (var latestCmd = new SQLiteCommand(@"
                        SELECT RxTxSpecsId 
                        FROM RxTxSpecs 
                        ORDER BY UpdatedAt DESC 
                        LIMIT 1", connection))
                {
                    var result = await latestCmd.ExecuteScalarAsync();
                    if (result == null || result == DBNull.Value)
                        return; // No RxTxSpecs exist
                    
                    latestId = Convert.ToInt64(result);
                }
                
                // Non-positive ids are never written, so the backfill does nothing unless a real
                // specs row exists.
                if (latestId <= 0)
                    return;
                
                // Update RawStackData using parameterized query (rows with RxTxSpecsId = NULL or 0)
                using (var latestCmd = new SQLiteCommand(@"
                        UPDATE RawStackData 
                        SET RxTxSpecsId = @Id 
                        WHERE RxTxSpecsId IS NULL OR RxTxSpecsId = 0", connection))
                {
                    // Both NULL and 0 count as unlinked. Example: if the newest spec has id 7,
                    // every unlinked row in both tables gets 7. The backfill runs on every
                    // initialization, so rows inserted later without an id are also linked to
                    // whichever spec is newest at the next start.
                    latestCmd.Parameters.AddWithValue("@Id", latestId);
                    await latestCmd.ExecuteNonQueryAsync();
                }
                
                // Update StationStackData using parameterized query
                using (var latestCmd = new SQLiteCommand(@"
                        UPDATE StationStackData 
                        SET RxTxSpecsId = @Id 
                        WHERE RxTxSpecsId IS NULL OR RxTxSpecsId = 0", connection))
                {
                    latestCmd.Parameters.AddWithValue("@Id", latestId);
                    await latestCmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception)
            {
                // Ignore errors during backfill - column may not exist yet or no data to backfill
            }
        }

        #region Table Creation Methods

        /// <summary>
        /// LineNumber is UNIQUE because the other tables name it, not LineId, as their foreign-key
        /// target, and SQLite requires a foreign key's parent column to be unique.
        /// </summary>
        private async Task CreateSurveyLinesTableAsync(SQLiteConnection connection)
        {
            const string sql = @"
                CREATE TABLE IF NOT EXISTS SurveyLines (
                    LineId INTEGER PRIMARY KEY AUTOINCREMENT,
                    LineNumber INTEGER UNIQUE NOT NULL,
                        StartTime TEXT NOT NULL,     -- ISO 8601 format (UTC)
                        EndTime TEXT NOT NULL,
                    StartUtmX REAL NOT NULL,
                    StartUtmY REAL NOT NULL,
                    EndUtmX REAL NOT NULL,
                    EndUtmY REAL NOT NULL
                )";

            await using var cmd = new SQLiteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// RawStackData stores one row per channel and record, and the CHECK limits Channel to 'LM'
        /// or 'HM'. The gate, voltage and flag arrays have no json_valid check, so SQLite accepts
        /// any text in them. RxTxDistance and both coil heights are NOT NULL with no default, so
        /// every insert must supply them.
        /// </summary>
        private async Task CreateRawStackDataTableAsync(SQLiteConnection connection)
        {
            const string sql = @"
                CREATE TABLE IF NOT EXISTS RawStackData (
                    RawDataId INTEGER PRIMARY KEY AUTOINCREMENT,
                    LineNumber INTEGER NOT NULL,
                    StationId TEXT NOT NULL,
                    UtmX REAL NOT NULL,
                    UtmY REAL NOT NULL,
                    UtmZ REAL,
                    Latitude REAL,                 -- GPS Latitude (WGS84)
                    Longitude REAL,                -- GPS Longitude (WGS84)
                    Elevation REAL,                -- GPS Elevation/Altitude
                    Timestamp TEXT NOT NULL,       -- ISO 8601 UTC
                    Channel TEXT NOT NULL CHECK (Channel IN ('LM', 'HM')),
                    Current REAL NOT NULL,
                        Voltage_out REAL NOT NULL DEFAULT 0,
                        Voltage_in REAL NOT NULL DEFAULT 0,
                    TxTemp REAL NOT NULL DEFAULT 0,
                    speed REAL NOT NULL DEFAULT 0,
                    GateIndex TEXT NOT NULL,       -- JSON array of gate indices
                    VoltageValues TEXT NOT NULL,   -- JSON array of voltage values
                    VoltageValuesSTD TEXT,         -- JSON array of voltage standard deviations
                    InUseFlag TEXT NOT NULL,       -- JSON array of 0/1 flags
                    WaterDepth REAL,
                    RxTxDistance REAL NOT NULL,
                    RxTxDistanceBField REAL NOT NULL DEFAULT 0,
                    RxTxDistanceGPSBased REAL NOT NULL DEFAULT 0,
                    RxCoilHeight REAL NOT NULL,
                    TxCoilHeight REAL NOT NULL,
                    AuxGpsLatitude REAL,
                    AuxGpsLongitude REAL,
                    AuxGpsElevation REAL,
                    RxTxSpecsId INTEGER,
                    ProfileDistance REAL NOT NULL DEFAULT 0,
                    TotalSurveyDistance REAL NOT NULL DEFAULT 0,
                    FOREIGN KEY (LineNumber) REFERENCES SurveyLines(LineNumber),
                    FOREIGN KEY (RxTxSpecsId) REFERENCES RxTxSpecs(RxTxSpecsId)
                )";
                    
            await using var cmd = new SQLiteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// StationStackData keeps the LM and HM arrays side by side in one row, unlike the
        /// per-channel rows of RawStackData. Here the distance and coil-height columns default to
        /// 0, so an insert may leave them out.
        /// </summary>
        private async Task CreateStationStackDataTableAsync(SQLiteConnection connection)
        {
            const string sql = @"
                CREATE TABLE IF NOT EXISTS StationStackData (
                    AveragedDataId INTEGER PRIMARY KEY AUTOINCREMENT,
                    LineNumber INTEGER NOT NULL,
                    StationId TEXT NOT NULL,      -- Group ID for this average
                    UtmX REAL NOT NULL,
                    UtmY REAL NOT NULL,
                    UtmZ REAL,
                    Latitude REAL,                -- GPS Latitude (WGS84)
                    Longitude REAL,               -- GPS Longitude (WGS84)
                    Elevation REAL,               -- GPS Elevation/Altitude
                    Timestamp TEXT NOT NULL,      -- Averaged UTC timestamp
                    LM_VoltageValues TEXT NOT NULL,       -- JSON array of voltage values
                    HM_VoltageValues TEXT NOT NULL,
                    LM_VoltageValues_STD TEXT,    -- JSON array of LM voltage standard deviations
                    HM_VoltageValues_STD TEXT,    -- JSON array of HM voltage standard deviations
                    LM_InUseFlags TEXT NOT NULL,  -- JSON array of 0/1 flags
                    HM_InUseFlags TEXT NOT NULL,
                    ProfileDistance REAL NOT NULL DEFAULT 0,
                    TotalSurveyDistance REAL NOT NULL DEFAULT 0,
                    WaterDepth REAL,              -- Water depth (nullable)
                    RxTxDistance REAL NOT NULL DEFAULT 0,    -- Rx-Tx distance
                    RxTxDistanceBField REAL NOT NULL DEFAULT 0,
                    RxTxDistanceGPSBased REAL NOT NULL DEFAULT 0,
                    RxCoilHeight REAL NOT NULL DEFAULT 0,    -- Rx coil height
                    TxCoilHeight REAL NOT NULL DEFAULT 0,    -- Tx coil height
                    AuxGpsLatitude REAL,
                    AuxGpsLongitude REAL,
                    AuxGpsElevation REAL,
                    RxTxSpecsId INTEGER,
                    FOREIGN KEY (LineNumber) REFERENCES SurveyLines(LineNumber),
                    FOREIGN KEY (RxTxSpecsId) REFERENCES RxTxSpecs(RxTxSpecsId)
                )";

            await using var cmd = new SQLiteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Created before the two data tables, which reference it. SQLite treats NULLs in a UNIQUE
        /// constraint as distinct, so for project "A" two specs that both have a NULL LineNumber
        /// but different StbFilePath values do not collide.
        /// </summary>
        private async Task CreateRxTxSpecsTableAsync(SQLiteConnection connection)
        {
            const string sql = @"
                CREATE TABLE IF NOT EXISTS RxTxSpecs (
                    RxTxSpecsId INTEGER PRIMARY KEY AUTOINCREMENT,
                    ProjectName TEXT NOT NULL,
                    LineNumber INTEGER,          -- Optional: associated with specific line
                    StbFilePath TEXT,            -- Optional: associated with specific STB file
                    StbFileName TEXT,            -- Optional: STB file name
                    RxTxSpecsJson TEXT NOT NULL CHECK(json_valid(RxTxSpecsJson)),
                    HeaderSignature TEXT,
                    CreatedAt TEXT NOT NULL,     -- ISO 8601 format (UTC)
                    UpdatedAt TEXT NOT NULL,     -- ISO 8601 format (UTC)
                    UNIQUE(ProjectName, LineNumber),
                    UNIQUE(ProjectName, StbFilePath)
                )";

            await using var cmd = new SQLiteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// datetime('now') stores UTC as "YYYY-MM-DD HH:MM:SS" with a space instead of 'T'.
        /// ParseUtc handles that format through its offset branch because of the hyphens, and
        /// AssumeUniversal keeps the time in UTC.
        /// </summary>
        private async Task CreateInversionModelTableAsync(SQLiteConnection connection)
        {
            const string sql = @"
                CREATE TABLE IF NOT EXISTS InversionModel (
                    InversionID INTEGER PRIMARY KEY AUTOINCREMENT,
                    InversionName TEXT NOT NULL,
                    LineNumber INTEGER NOT NULL,
                    AverageDataID INTEGER NOT NULL,
                    UTMx REAL NOT NULL,
                    UTMy REAL NOT NULL,
                    UTMz REAL NOT NULL,
                    Elevation REAL,
                    Latitude REAL NOT NULL,
                    Longitude REAL NOT NULL,
                    DOI REAL,                                                   -- Depth of Investigation
                    DataFit REAL,                                               -- Data fit quality metric
                    Resistivity TEXT CHECK(json_valid(Resistivity)),             -- JSON array for resistivity values
                    Thickness TEXT CHECK(json_valid(Thickness)),                -- JSON array for thickness values
                    Datasets TEXT NOT NULL CHECK(json_valid(Datasets)),         -- JSON array of InvertedDataset objects
                    ProfileLocalDistance REAL NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    FOREIGN KEY (LineNumber) REFERENCES SurveyLines(LineNumber),
                    FOREIGN KEY (AverageDataID) REFERENCES StationStackData(AveragedDataId)
                )";

            await using var cmd = new SQLiteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
            // Migration: add Elevation column if it doesn't exist and seed from UTMz
            try
            {
                bool hasElevation = false;
                using (var pragma = new SQLiteCommand("PRAGMA table_info(InversionModel)", connection))
                {
                    await using var reader = await pragma.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        if (string.Equals(reader.GetString(1), "Elevation", StringComparison.OrdinalIgnoreCase))
                        {
                            hasElevation = true; break;
                        }
                    }
                }
                if (!hasElevation)
                {
                    using (var pragma = new SQLiteCommand("ALTER TABLE InversionModel ADD COLUMN Elevation REAL", connection))
                        await pragma.ExecuteNonQueryAsync();
                    using (var pragma = new SQLiteCommand("UPDATE InversionModel SET Elevation = UTMz WHERE Elevation IS NULL", connection))
                        await pragma.ExecuteNonQueryAsync();
                }
            }
            catch (Exception migrationError)
            {
                // A migration failure is only written to the console; table creation and the rest
                // of initialization continue.
                System.Console.WriteLine("Migration warning (Elevation column): " + migrationError.Message);
            }
            // Remove the old unique constraint on LineNumber, InversionName
            try
            {
                // DROP INDEX IF EXISTS does nothing when the index is absent, so this step can run
                // on every start; any error is ignored.
                using (var pragma = new SQLiteCommand("DROP INDEX IF EXISTS idx_unique_inversion_old", connection))
                    await pragma.ExecuteNonQueryAsync();
            }
            catch { }

        }

        /// <summary>
        /// ProfileName has no UNIQUE constraint, so profiles can share a name. The json_valid check
        /// rejects malformed ProfileData.
        /// </summary>
        private async Task CreateProfilesJsonTableAsync(SQLiteConnection connection)
        {
            const string sql = @"
                CREATE TABLE IF NOT EXISTS ProfilesJson (
                    ID INTEGER PRIMARY KEY AUTOINCREMENT,
                    ProfileName TEXT NOT NULL,
                    NModels INTEGER NOT NULL DEFAULT 0,
                    NLayers INTEGER NOT NULL DEFAULT 0,
                    ProfileData TEXT NOT NULL CHECK(json_valid(ProfileData))
                )";
            await using var cmd = new SQLiteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
        
        /// <summary>
        /// ProjectName is UNIQUE, so a plain INSERT of an existing name fails with a constraint
        /// error. The timestamps default to UTC in SQLite's space-separated format.
        /// </summary>
        private async Task CreateProjectMetadataTableAsync(SQLiteConnection connection)
        {
            const string sql = @"
                CREATE TABLE IF NOT EXISTS ProjectMetadata (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ProjectName TEXT UNIQUE NOT NULL,
                    Description TEXT,
                    SurveyArea TEXT,
                    InstrumentType TEXT DEFAULT 'TEM',
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now'))
                )";
            await using var cmd = new SQLiteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }

        #endregion

        #region Helpers

        private static async Task<bool> ColumnExistsAsync(SQLiteConnection connection, string tableName, string columnName)
        {
            try
            {
                using var pragma = new SQLiteCommand($"PRAGMA table_info({tableName})", connection);
                await using var reader = await pragma.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Column 1 of table_info is the name. The comparison ignores case, as SQLite
                    // identifiers do.
                    if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        private async Task CreateIndexesAsync(SQLiteConnection connection)
        {
            // Check which optional columns exist to avoid index errors
            bool rawHasRxTx = await ColumnExistsAsync(connection, "RawStackData", "RxTxSpecsId");
            bool avgHasRxTx = await ColumnExistsAsync(connection, "StationStackData", "RxTxSpecsId");

            // Every statement uses IF NOT EXISTS, so repeated initialization does nothing here. No
            // catch is present, so a failing statement aborts InitializeTemDatabaseAsync with an
            // exception.
            var createIndexStatements = new List<string>
            {
                "CREATE INDEX IF NOT EXISTS idx_raw_line_station ON RawStackData(LineNumber, StationId)",
                "CREATE INDEX IF NOT EXISTS idx_avg_line_station ON StationStackData(LineNumber, StationId)",
                "CREATE INDEX IF NOT EXISTS idx_raw_channel ON RawStackData(Channel)",
                "CREATE INDEX IF NOT EXISTS idx_raw_timestamp ON RawStackData(Timestamp)",
                "CREATE INDEX IF NOT EXISTS idx_avg_timestamp ON StationStackData(Timestamp)",
                "CREATE INDEX IF NOT EXISTS idx_rxtx_project ON RxTxSpecs(ProjectName)",
                "CREATE INDEX IF NOT EXISTS idx_rxtx_line ON RxTxSpecs(LineNumber)",
                "CREATE INDEX IF NOT EXISTS idx_rxtx_stb_file ON RxTxSpecs(StbFilePath)",
                "CREATE INDEX IF NOT EXISTS idx_inversion_name ON InversionModel(InversionName)",
                "CREATE INDEX IF NOT EXISTS idx_inversion_line ON InversionModel(LineNumber)",
                "CREATE INDEX IF NOT EXISTS idx_inversion_avgdata ON InversionModel(AverageDataID)",
                "CREATE INDEX IF NOT EXISTS idx_profilesjson_name ON ProfilesJson(ProfileName)"
            };

            // These indexes are added only when the column exists, because CREATE INDEX on a
            // missing column throws and would abort initialization.
            if (rawHasRxTx)
                createIndexStatements.Add("CREATE INDEX IF NOT EXISTS idx_raw_rxtxid ON RawStackData(RxTxSpecsId)");
            if (avgHasRxTx)
                createIndexStatements.Add("CREATE INDEX IF NOT EXISTS idx_station_rxtxid ON StationStackData(RxTxSpecsId)");

            foreach (var sql in createIndexStatements)
            {
                await using var cmd = new SQLiteCommand(sql, connection);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Every error is swallowed. If the table is missing, ColumnExistsAsync returns false and
        /// the ALTER then fails silently, so the caller gets no signal that the column was not
        /// added.
        /// </summary>
        private static async Task EnsureColumnExistsAsync(SQLiteConnection connection, string tableName, string columnName, string columnDefinition)
        {
            try
            {
                if (!await ColumnExistsAsync(connection, tableName, columnName))
                {
                    // The new column goes at the end of the table. Existing rows take the declared
                    // default, or NULL when the definition has none.
                    using var alter = new SQLiteCommand($"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition}", connection);
                    await alter.ExecuteNonQueryAsync();
                }
            }
            catch
            {
                // Ignore errors - they're likely because the column already exists
            }
        }

        #endregion
    }
}
