/*
 * Reads and deletes stored profile rows, looks up station coordinates, keeps project metadata, and
 * runs database maintenance and disposal for the TEM database service. It also declares the plain
 * data types the service passes around. Each database method opens its own connection from
 * _connectionString and disposes it before returning, so no connection is shared between calls.
 * Most methods catch every exception, write it to the console and return an empty result, zero or
 * false instead of throwing. Dispose and DisposeAsync run SafeShutdownAsync before setting
 * _disposed. SafeShutdownAsync returns at once when _disposed is set, so repeated disposal does
 * the maintenance work only once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;

namespace TEMImager.Services
{
    /// <summary>
    /// Database service for TEM (Time-domain Electromagnetic) data operations
    /// </summary>
    public partial class TEMDataBaseService : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Returns ProfilesJson rows, either all of them or only those whose ProfileName matches
        /// exactly, ordered by ID. The method never throws: any failure is logged and the caller
        /// gets whatever was collected up to that point.
        /// </summary>
        public async Task<List<ProfileJsonRecord>> GetProfilesJsonAsync(string? profileName = null)
        {
            // The list is created outside the try block so that rows read before an exception are
            // still returned. A caller cannot tell a partial list from a complete one.
            var results = new List<ProfileJsonRecord>();
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                string sql = "SELECT ID, ProfileName, NModels, NLayers, ProfileData FROM ProfilesJson";
                // A null, empty or whitespace-only name means no filter, so GetProfilesJsonAsync("
                // ") returns every profile.
                if (!string.IsNullOrWhiteSpace(profileName))
                {
                    sql += " WHERE ProfileName = @ProfileName";
                }
                // ORDER BY is appended after the optional WHERE clause because SQL requires that
                // order. The rows come back in ascending ID order whether or not a filter is used.
                sql += " ORDER BY ID";

                using var cmd = new SQLiteCommand(sql, connection);
                // The parameter is added under the same test that added the placeholder, so the
                // command carries @ProfileName exactly when the SQL text contains it.
                if (!string.IsNullOrWhiteSpace(profileName))
                {
                    cmd.Parameters.AddWithValue("@ProfileName", profileName);
                }
                using var reader = await cmd.ExecuteReaderAsync();
                // The columns are read with typed getters. A NULL in any of them makes the getter
                // throw, which ends the loop, and the rows already added are returned.
                while (await reader.ReadAsync())
                {
                    results.Add(new ProfileJsonRecord
                    {
                        ID = reader.GetInt64(0),
                        ProfileName = reader.GetString(1),
                        NModels = reader.GetInt32(2),
                        NLayers = reader.GetInt32(3),
                        ProfileData = reader.GetString(4)
                    });
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so an unreadable table and a table with no matching
                // rows both give an empty list.
                Console.WriteLine("Error getting ProfilesJson: " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Deletes every ProfilesJson row with exactly this ProfileName and returns the number of
        /// rows removed.
        /// </summary>
        public async Task<int> DeleteProfilesJsonByNameAsync(string profileName)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                using var cmd = new SQLiteCommand("DELETE FROM ProfilesJson WHERE ProfileName = @ProfileName", connection);
                cmd.Parameters.AddWithValue("@ProfileName", profileName);
                // ExecuteNonQueryAsync reports the affected row count, for example 3 when three
                // rows share the name. The catch path also returns 0, so 0 means either no match
                // or a failure.
                return await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deleting ProfilesJson by name: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Maps each requested averaged-data id to its station longitude and latitude from
        /// StationStackData. Ids with no row, or whose row lacks either coordinate, are missing
        /// from the dictionary, so callers must use TryGetValue or ContainsKey.
        /// </summary>
        public async Task<Dictionary<long, (double Lon, double Lat)>> GetStationLonLatByAverageDataIdsAsync(IEnumerable<long> avgIds)
        {
            var result = new Dictionary<long, (double Lon, double Lat)>();
            // A null sequence is treated as empty, and duplicates are removed so that each id gets
            // one parameter. Empty input returns the empty dictionary without opening a
            // connection.
            var ids = avgIds?.Distinct().ToList() ?? new List<long>();
            if (ids.Count == 0) return result;

            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // Build parameter list
                var paramNames = new List<string>();
                // One named parameter is built per id. For ids {5, 5, 9}, Distinct leaves [5, 9],
                // giving @p0 = 5 and @p1 = 9, and the statement ends with IN (@p0,@p1). The values
                // stay bound parameters, and only the generated names go into the SQL text.
                var cmd = new SQLiteCommand();
                cmd.Connection = connection;
                for (int i = 0; i < ids.Count; i++)
                {
                    var pName = "@p" + i;
                    paramNames.Add(pName);
                    cmd.Parameters.AddWithValue(pName, ids[i]);
                }

                cmd.CommandText = $"SELECT AveragedDataId, Longitude, Latitude FROM StationStackData WHERE AveragedDataId IN ({string.Join(",", paramNames)})";

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var id = reader.GetInt64(0);
                    // NaN stands in for a NULL column here, so a single check afterwards can drop
                    // rows that have either coordinate missing.
                    var lon = reader.IsDBNull(1) ? double.NaN : reader.GetDouble(1);
                    var lat = reader.IsDBNull(2) ? double.NaN : reader.GetDouble(2);
                    if (!double.IsNaN(lon) && !double.IsNaN(lat))
                    {
                        // The indexer assigns rather than adds. If several rows share an
                        // AveragedDataId, the last one read wins and no duplicate-key exception
                        // occurs.
                        result[id] = (lon, lat);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching lon/lat for AverageDataIds: " + ex.Message);
            }

            return result;
        }
        /// <summary>
        /// Creates ProjectMetadata on first use, then writes one row for the project name with the
        /// current UTC time. It returns true on success and false after logging any failure.
        /// </summary>
        public async Task<bool> UpdateProjectInfoAsync(string projectName, string description = "", string surveyArea = "")
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // Create project info table if it doesn't exist
                var createTableCommand = new SQLiteCommand(@"
                    CREATE TABLE IF NOT EXISTS ProjectMetadata (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ProjectName TEXT UNIQUE NOT NULL,
                        Description TEXT,
                        SurveyArea TEXT,
                        UpdatedAt TEXT NOT NULL
                    )", connection);
                // CREATE TABLE IF NOT EXISTS does nothing when the table already exists, so
                // calling this method on every save is harmless.
                await createTableCommand.ExecuteNonQueryAsync();

                // Insert or update project info
                var upsertCommand = new SQLiteCommand(@"
                    INSERT OR REPLACE INTO ProjectMetadata (ProjectName, Description, SurveyArea, UpdatedAt)
                    VALUES (@ProjectName, @Description, @SurveyArea, @UpdatedAt)", connection);
                // ProjectName is UNIQUE, so INSERT OR REPLACE deletes an existing row with the
                // same name and inserts a new one. That row gets a new Id, and every column is
                // overwritten. Calling the method with only a project name therefore resets
                // Description and SurveyArea to the empty-string defaults.
                upsertCommand.Parameters.AddWithValue("@ProjectName", projectName);
                upsertCommand.Parameters.AddWithValue("@Description", description);
                upsertCommand.Parameters.AddWithValue("@SurveyArea", surveyArea);
                // The invariant culture keeps the separators fixed regardless of the machine's
                // regional settings. Because every UpdatedAt string has the same fixed width and
                // field order, sorting these strings as text also sorts them by time.
                upsertCommand.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));

                await upsertCommand.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error updating project info: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Renames a project in RxTxSpecs and ProjectMetadata inside one transaction, so either
        /// both tables change or neither does. It returns false after logging if opening the
        /// connection or any update fails.
        /// </summary>
        public async Task<bool> UpdateProjectNameAsync(string oldProjectName, string newProjectName)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // Both update commands are bound to this transaction. Without it, a failure in the
                // second update would leave RxTxSpecs renamed while ProjectMetadata kept the old
                // name.
                using var transaction = connection.BeginTransaction();

                try
                {
                    // Update RxTxSpecs table
                    var updateRxTxSpecsCommand = new SQLiteCommand(@"
                        UPDATE RxTxSpecs 
                        SET ProjectName = @NewProjectName, UpdatedAt = @UpdatedAt
                        WHERE ProjectName = @OldProjectName", connection, transaction);
                    updateRxTxSpecsCommand.Parameters.AddWithValue("@NewProjectName", newProjectName);
                    updateRxTxSpecsCommand.Parameters.AddWithValue("@OldProjectName", oldProjectName);
                    // Each update formats its own timestamp, so the two tables can record
                    // UpdatedAt values a few milliseconds apart for the same rename.
                    updateRxTxSpecsCommand.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
                    await updateRxTxSpecsCommand.ExecuteNonQueryAsync();

                    // Update ProjectMetadata table
                    var updateMetadataCommand = new SQLiteCommand(@"
                        UPDATE ProjectMetadata 
                        SET ProjectName = @NewProjectName, UpdatedAt = @UpdatedAt
                        WHERE ProjectName = @OldProjectName", connection, transaction);
                    updateMetadataCommand.Parameters.AddWithValue("@NewProjectName", newProjectName);
                    updateMetadataCommand.Parameters.AddWithValue("@OldProjectName", oldProjectName);
                    updateMetadataCommand.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
                    // With the schema that UpdateProjectInfoAsync creates,
                    // ProjectMetadata.ProjectName is UNIQUE. Renaming onto a name that already has
                    // a row therefore throws here, and the rollback also undoes the RxTxSpecs
                    // change. Renaming a name that matches no rows succeeds with zero rows changed
                    // and still returns true.
                    await updateMetadataCommand.ExecuteNonQueryAsync();

                    // Nothing is persisted until Commit. If the method exits before this line,
                    // disposing the transaction discards the changes.
                    transaction.Commit();
                    Console.WriteLine($"Successfully updated project name from '{oldProjectName}' to '{newProjectName}'");
                    return true;
                }
                catch (Exception ex)
                {
                    // The inner catch handles failures after the transaction has started. The
                    // outer catch only handles failures in opening the connection or beginning the
                    // transaction, where there is nothing to roll back.
                    transaction.Rollback();
                    Console.WriteLine("Error updating project name: " + ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error opening database connection for project name update: " + ex.Message);
                return false;
            }
        }
        #region Database Utility Methods
        /// <summary>
        /// Returns the stored database file path without touching the file or opening a connection.
        /// </summary>
        public string GetDatabasePath()
        {
            return _databasePath;
        }

        /// <summary>
        /// Checks if database file exists
        /// </summary>
        public bool DatabaseExists()
        {
            return File.Exists(_databasePath);
        }

        /// <summary>
        /// Gets database file size in bytes
        /// </summary>
        public long GetDatabaseSize()
        {
            // A missing file reports 0, the same value as an existing empty file.
            if (!DatabaseExists()) return 0;
            var fileInfo = new FileInfo(_databasePath);
            return fileInfo.Length;
        }

        /// <summary>
        /// Vacuums the database to reclaim space
        /// </summary>
        public async Task<bool> VacuumDatabaseAsync()
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // VACUUM rebuilds the whole database file, so it can take time on large databases,
                // and GetDatabaseSize may report a smaller value afterwards. It runs on a fresh
                // connection that has no transaction open, which SQLite requires for VACUUM.
                var command = new SQLiteCommand("VACUUM", connection);
                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error vacuuming database: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Clears all RawStackData (used before save operations)
        /// </summary>
        public async Task<bool> ClearRawStackDataForProjectAsync(string projectName)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // The DELETE has no WHERE clause, so the table's row count is 0 afterwards when
                // the method returns true.
                const string sqlClear = @"DELETE FROM RawStackData";
                using var command = new SQLiteCommand(sqlClear, connection);
                await command.ExecuteNonQueryAsync();

                Console.WriteLine("Cleared all raw stack data for save operation");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error clearing raw stack data: {ex.Message}");
                return false;
            }
        }
            
        /// <summary>
        /// Clears all StationStackData (used before save operations)
        /// </summary>
        public async Task<bool> ClearStationStackDataForProjectAsync(string projectName)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // The DELETE has no WHERE clause, so the table's row count is 0 afterwards when
                // the method returns true. A failure is logged and returns false, with no
                // exception reaching the caller.
                const string sql = @"DELETE FROM StationStackData";

                using var command = new SQLiteCommand(sql, connection);

                await command.ExecuteNonQueryAsync();

                Console.WriteLine("Cleared all station stack data for save operation");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error clearing station stack data: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs shutdown maintenance (WAL checkpoint, integrity checks, optional vacuum, optimize) and reports the results.
        /// </summary>
        public async Task<DatabaseShutdownReport> SafeShutdownAsync(bool runIntegrityCheck = true, bool vacuum = false)
        {
            // The report is filled with the path and WAL mode before the disposed check, so even
            // an early return gives the caller those two fields. Its flags start false and its
            // result strings start empty.
            var report = new DatabaseShutdownReport
            {
                DatabasePath = _databasePath,
                UsedWal = _useWal
            };

            // This check makes the method a no-op after disposal. Dispose and DisposeAsync call it
            // before setting _disposed for that reason, and the order must stay that way or
            // shutdown maintenance would never run.
            if (_disposed) return report;

            try
            {
                // Open a short-lived connection for maintenance
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    // Each maintenance step has its own try block, so a failing step leaves its
                    // report field at the default and the later steps still run.
                    if (_useWal)
                    {
                        try
                        {
                            // The TRUNCATE checkpoint copies committed WAL content into the main
                            // database file and then truncates the WAL file to zero bytes. The
                            // main file therefore holds all committed data when the process exits.
                            using var cmd = new SQLiteCommand("PRAGMA wal_checkpoint(TRUNCATE);", connection);
                            await cmd.ExecuteNonQueryAsync();
                            report.CheckpointExecuted = true;
                        }
                        catch { }
                    }

                    if (runIntegrityCheck)
                    {
                        try
                        {
                            using var cmdQuick = new SQLiteCommand("PRAGMA quick_check;", connection);
                            // ExecuteScalar returns the first column of the first result row,
                            // which is "ok" for a healthy database or the first problem found
                            // otherwise. A null result is recorded as "unknown". The value is also
                            // cached for the LastQuickCheckResult property.
                            var qc = (await cmdQuick.ExecuteScalarAsync())?.ToString() ?? "unknown";
                            _lastQuickCheckResult = qc;
                            report.QuickCheckResult = qc;
                        }
                        catch { }

                        try
                        {
                            // The full integrity check runs after the quick check. Its first
                            // result row is cached for LastIntegrityResult and copied into the
                            // report, with "unknown" for a null result.
                            using var cmd2 = new SQLiteCommand("PRAGMA integrity_check;", connection);
                            var result = (await cmd2.ExecuteScalarAsync())?.ToString() ?? "unknown";
                            _lastIntegrityResult = result;
                            report.IntegrityResult = result;
                        }
                        catch { }
                    }

                    if (vacuum)
                    {
                        try
                        {
                            // VacuumRan is set only after VACUUM completes. Disposal passes
                            // vacuum: false, so the file is rebuilt only when a caller asks for it
                            // explicitly.
                            using var cmd3 = new SQLiteCommand("VACUUM;", connection);
                            await cmd3.ExecuteNonQueryAsync();
                            report.VacuumRan = true;
                        }
                        catch { }
                    }

                    // Recommended optimization
                    try
                    {
                        using var cmd4 = new SQLiteCommand("PRAGMA optimize;", connection);
                        await cmd4.ExecuteNonQueryAsync();
                    }
                    catch { }
                }
            }
            catch
            {
                // ignore shutdown errors
            }

            // Every failure is swallowed, so the caller reads the outcome from the report fields
            // instead of from exceptions.
            return report;
        }

        /// <summary>
        /// Gets the last native integrity check result (e.g., "ok").
        /// </summary>
        public string? LastIntegrityResult => _lastIntegrityResult;

        /// <summary>
        /// Gets the last quick check result.
        /// </summary>
        public string? LastQuickCheckResult => _lastQuickCheckResult;

        // Synchronous helper to run safe shutdown from sync Dispose
        private void SafeShutdownSync()
        {
            try
            {
                // Blocks the calling thread until the async shutdown finishes. Any exception is
                // discarded, matching the no-throw behaviour of the async version.
                SafeShutdownAsync(runIntegrityCheck: true, vacuum: false).GetAwaiter().GetResult();
            }
            catch { }
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call returns here, so shutdown maintenance runs at most once
            // through Dispose.
            if (_disposed) return;

            // Only the explicit disposing path touches the database. A call with disposing false
            // just marks the instance as disposed.
            if (disposing)
            {
                // Perform sync shutdown using blocking wrapper
                SafeShutdownSync();
            }

            // The flag is set after SafeShutdownSync returns, because SafeShutdownAsync skips all
            // work once _disposed is true.
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public async ValueTask DisposeAsync()
        {
            // DisposeAsync shares the _disposed flag with Dispose, so calling both runs shutdown
            // maintenance only once.
            if (_disposed) return;
            try
            {
                await SafeShutdownAsync(runIntegrityCheck: true, vacuum: false);
            }
            catch { }
            // As in Dispose, the flag is set only after the shutdown attempt, whether it succeeded
            // or threw.
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Nested Data Classes

        /// <summary>
        /// Represents a row of the ProfilesJson table.
        /// </summary>
        public class ProfileJsonRecord
        {
            /// <summary>
            /// GetProfilesJsonAsync fills these from columns 0 to 4 of ProfilesJson. ProfileData
            /// holds the stored profile content as a single string.
            /// </summary>
            public long ID { get; set; }
            public int NModels { get; set; }
            public int NLayers { get; set; }
            public string ProfileName { get; set; } = string.Empty;
            public string ProfileData { get; set; } = string.Empty;
        }

        /// <summary>
        /// Represents the profile data content stored for a profile.
        /// </summary>
        public class ProfileDataPayload
        {
            /// <summary>
            /// Every array and list starts empty rather than null, so an instance missing some
            /// fields can still be iterated and its lengths read without null checks.
            /// </summary>
            public double[] UTMx { get; set; } = Array.Empty<double>();
            public double[] UTMy { get; set; } = Array.Empty<double>();
            public double[] Latitude { get; set; } = Array.Empty<double>();
            public double[] Longitude { get; set; } = Array.Empty<double>();
            public double[] Elevation { get; set; } = Array.Empty<double>();
            public double[] UTMz { get; set; } = Array.Empty<double>();
            /// <summary>
            /// Resistivity and Thickness hold one array per entry rather than a single flat array,
            /// so each entry can have its own number of values.
            /// </summary>
            public List<double[]> Resistivity { get; set; } = new List<double[]>();
            public List<double[]> Thickness { get; set; } = new List<double[]>();
            public double[] DataResidual { get; set; } = Array.Empty<double>();
            public double[] Distance { get; set; } = Array.Empty<double>();
            /// <summary>
            /// DOI entries are nullable, so an individual position can have no value while the
            /// others keep theirs.
            /// </summary>
            public double?[] DOI { get; set; } = Array.Empty<double?>();
        }

        /// <summary>
        /// Results of the shutdown maintenance.
        /// </summary>
        public class DatabaseShutdownReport
        {
            /// <summary>
            /// UsedWal copies the service's WAL setting. CheckpointExecuted can only become true
            /// when UsedWal is true.
            /// </summary>
            public bool UsedWal { get; set; }
            public bool VacuumRan { get; set; }
            public bool CheckpointExecuted { get; set; }
            public string DatabasePath { get; set; } = string.Empty;
            /// <summary>
            /// The two result strings stay empty when the integrity checks were not requested or
            /// failed. They hold "unknown" when a check returned no value.
            /// </summary>
            public string IntegrityResult { get; set; } = string.Empty;
            public string QuickCheckResult { get; set; } = string.Empty;
        }

        #endregion

    }
    #region Data Model Classes

    /// <summary>
    /// Represents a survey line record.
    /// </summary>
    public class SurveyLine
    {
        public int LineId { get; set; }
        public int LineNumber { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double StartUtmX { get; set; }
        public double StartUtmY { get; set; }
        public double EndUtmX { get; set; }
        public double EndUtmY { get; set; }
    }

    /// <summary>
    /// Represents a raw measurement record from field devices with array data.
    /// </summary>
    public class RawStackData
    {
        /// <summary>
        /// The nullable members can be absent in a record. The non-nullable numeric members default
        /// to 0 when not set, so 0 and missing cannot be told apart for them.
        /// </summary>
        public long RawDataId { get; set; }
        public int LineNumber { get; set; }
        public string StationId { get; set; } = string.Empty;
        public double UtmX { get; set; }
        public double UtmY { get; set; }
        public double UtmZ { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Elevation { get; set; }
        public DateTime Timestamp { get; set; }
        public string Channel { get; set; } = string.Empty;
        public double Voltage_out { get; set; }
        public double Current { get; set; }
        public double Voltage_in { get; set; }
        public float TxTemp { get; set; }
        public float speed { get; set; }
        public double? WaterDepth { get; set; }
        public double RxTxDistance { get; set; }
        public double RxTxDistanceBField { get; set; }
        public double RxTxDistanceGPSBased { get; set; }
        public double RxCoilHeight { get; set; }
        public double TxCoilHeight { get; set; }
        public long? RxTxSpecsId { get; set; }
        public double? AuxGpsLatitude { get; set; }
        public double? AuxGpsLongitude { get; set; }
        public double? AuxGpsElevation { get; set; }
        public double ProfileDistance { get; set; }
        public double TotalSurveyDistance { get; set; }

        // Array data fields
        public int[] GateIndex { get; set; } = Array.Empty<int>();
        /// <summary>
        /// The arrays start empty, so a record created without array data has zero-length arrays,
        /// not null ones.
        /// </summary>
        public double[] VoltageValues { get; set; } = Array.Empty<double>();
        public double[] VoltageValuesSTD { get; set; } = Array.Empty<double>();
        public int[] InUseFlag { get; set; } = Array.Empty<int>();
    }

    /// <summary>
    /// Represents processed station data with extended fields including LM/HM arrays.
    /// </summary>
    public class StationStackData
    {
        /// <summary>
        /// GetStationLonLatByAverageDataIdsAsync reads Longitude and Latitude from this table by
        /// AveragedDataId. Rows whose coordinates are missing are left out of that lookup.
        /// </summary>
        public long AveragedDataId { get; set; }
        public int LineNumber { get; set; }
        public string StationId { get; set; } = string.Empty;
        public double UtmX { get; set; }
        public double UtmY { get; set; }
        public double? UtmZ { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Elevation { get; set; }
        public DateTime Timestamp { get; set; }
        public double ProfileDistance { get; set; }
        public double TotalSurveyDistance { get; set; }
        public double? WaterDepth { get; set; }
        public double RxTxDistance { get; set; }
        public double RxTxDistanceBField { get; set; }
        public double RxTxDistanceGPSBased { get; set; }
        public double RxCoilHeight { get; set; }
        public double TxCoilHeight { get; set; }
        public long? RxTxSpecsId { get; set; }
        public double? AuxGpsLatitude { get; set; }
        public double? AuxGpsLongitude { get; set; }
        public double? AuxGpsElevation { get; set; }

        // LM (Low Moment) and HM (High Moment) array fields
        public double[] LM_VoltageValues { get; set; } = Array.Empty<double>();
        public double[] HM_VoltageValues { get; set; } = Array.Empty<double>();
        public double[] LM_VoltageValues_STD { get; set; } = Array.Empty<double>();
        public double[] HM_VoltageValues_STD { get; set; } = Array.Empty<double>();
        public int[] LM_InUseFlags { get; set; } = Array.Empty<int>();
        public int[] HM_InUseFlags { get; set; } = Array.Empty<int>();
    }

    /// <summary>
    /// Represents a stored RxTx specification with its project and source file information.
    /// </summary>
    public class RxTxSpecsInfo
    {
        /// <summary>
        /// LineNumber is nullable, so a specification does not have to be tied to one survey line.
        /// </summary>
        public long RxTxSpecsId { get; set; }
        public string ProjectName { get; set; } = string.Empty;
        public int? LineNumber { get; set; }
        public RxTxSpecs RxTxSpecs { get; set; } = new RxTxSpecs();
        /// <summary>
        /// Unlike the other string properties, StbFilePath, StbFileName and HeaderSignature have no
        /// initializer and start as null.
        /// </summary>
        public string StbFilePath { get; set; }
        public string StbFileName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string HeaderSignature { get; set; }
    }

    /// <summary>
    /// Represents an inverted dataset
    /// </summary>
    public class InvertedDataset
    {
        /// <summary>
        /// Every array starts empty and MomentType starts as an empty string. GateCount is the
        /// length of InputData only and does not check the length of the other arrays.
        /// </summary>
        public double[] InputData { get; set; } = Array.Empty<double>();
        public double[] ForwardData { get; set; } = Array.Empty<double>();
        public double[] InputSTD { get; set; } = Array.Empty<double>();
        public double[] Time_Open { get; set; } = Array.Empty<double>();
        public double[] Time_Close { get; set; } = Array.Empty<double>();
        public double[] Time_Centre { get; set; } = Array.Empty<double>();
        public string MomentType { get; set; } = string.Empty;

        // Calculate centre times from open and close times
        public void CalculateCentreTimes()
        {
            // Centre times are computed only when the open and close arrays have the same length.
            // Otherwise Time_Centre keeps its previous contents.
            if (Time_Open.Length == Time_Close.Length)
            {
                Time_Centre = new double[Time_Open.Length];
                for (int i = 0; i < Time_Open.Length; i++)
                {
                    // Each centre time is the geometric mean of its gate's open and close times.
                    // For open 1e-5 and close 4e-5, the result is sqrt(4e-10) = 2e-5.
                    Time_Centre[i] = Math.Sqrt(Time_Open[i] * Time_Close[i]);
                }
            }
        }

        // Helper properties for easier access
        public int GateCount => InputData.Length;
        /// <summary>
        /// A dataset with no open times reports 0, so it sorts ahead of every dataset that has
        /// gates when GetOrderedDatasets is used.
        /// </summary>
        public double FirstGateTime => Time_Open.Length > 0 ? Time_Open[0] : 0;
    }

    /// <summary>
    /// Represents an inversion model with datasets
    /// </summary>
    public class InversionModel
    {
        public long InversionID { get; set; }
        public int LineNumber { get; set; }
        public long AverageDataID { get; set; }
        public string InversionName { get; set; } = string.Empty;
        public double[] Resistivity { get; set; } = Array.Empty<double>();
        public double[] Thickness { get; set; } = Array.Empty<double>();
        public double UTMx { get; set; }
        public double UTMy { get; set; }
        public double UTMz { get; set; }
        public double? Elevation { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? DOI { get; set; }
        public double? DataFit { get; set; }
        public double ProfileLocalDistance { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        // Non-database field for storing multiple datasets
        public List<InvertedDataset> Datasets { get; set; } = new List<InvertedDataset>();

        // Helper property to get datasets ordered by time
        public List<InvertedDataset> GetOrderedDatasets()
        {
            // The method returns a new sorted list and leaves Datasets unchanged. OrderBy is
            // stable, so datasets with equal first gate times keep their original relative order.
            return Datasets.OrderBy(d => d.FirstGateTime).ToList();
        }
        /// <summary>
        /// Recomputes centre times for each dataset in place. Datasets whose open and close arrays
        /// differ in length keep their previous centre times.
        /// </summary>
        public void CalculateAllCentreTimes()
        {
            foreach (var dataset in Datasets)
            {
                dataset.CalculateCentreTimes();
            }
        }
        public int DatasetCount => Datasets.Count;
    }
    /// <summary>
    /// A summary of record counts and the measurement time range, as plain settable properties.
    /// </summary>
    public class TemDatabaseSummary
    {
        public int SurveyLinesCount { get; set; }
        public int RawStackDataLM { get; set; }
        public int RawStackDataHM { get; set; }
        public int StationStackDataCount { get; set; }
        public int UniqueStationsCount { get; set; }
        public int RxTxSpecsCount { get; set; }
        public int InversionModelsCount { get; set; }
        /// <summary>
        /// The nullable times allow an empty database to report no earliest or latest measurement
        /// instead of a default date.
        /// </summary>
        public DateTime? EarliestMeasurement { get; set; }
        public DateTime? LatestMeasurement { get; set; }
        /// <summary>
        /// Computed on every read from the two stored counts. For example, 120 LM rows and 80 HM
        /// rows give 200.
        /// </summary>
        public int TotalRawStackData => RawStackDataLM + RawStackDataHM;
    }
    /// <summary>
    /// Per-line measurement counts and times. The line start and end can be null, while
    /// EarliestMeasurement and LatestMeasurement default to DateTime.MinValue when not set.
    /// </summary>
    public class LineMeasurementSummary
    {
        public int LineNumber { get; set; }
        public DateTime? LineStartTime { get; set; }
        public DateTime? LineEndTime { get; set; }
        public int MeasurementCount { get; set; }
        public int StationCount { get; set; }
        public string Channel { get; set; } = string.Empty;
        public DateTime EarliestMeasurement { get; set; }
        public DateTime LatestMeasurement { get; set; }
    }
    /// <summary>
    /// TEM RxTx specification
    /// </summary>
    public class RxTxSpecs
    {   // Coil properties
        /// <summary>
        /// Array properties start empty rather than null, so a specification created with new
        /// RxTxSpecs(), as RxTxSpecsInfo does by default, can be read before it is filled.
        /// </summary>
        public double[] RxCoilXYZPos { get; set; } = Array.Empty<double>();
        public float RxCoilAreaChA { get; set; }
        public float RxCoilAreaChB { get; set; }
        public double[] LowPassFilterRxCoil { get; set; } = Array.Empty<double>();
        public double[] LowPassFilterRxInst { get; set; } = Array.Empty<double>();

        // Transmitter properties
        public double[] TxLoopXYZPos { get; set; } = Array.Empty<double>();
        public int NTurnsTxLoop { get; set; }
        public double TxLoopArea { get; set; }
        public float LM_Tx_TargetCurrent { get; set; }
        public float HM_Tx_TargetCurrent { get; set; }
        public double LMWaveformPeriod { get; set; }
        public double HMWaveformPeriod { get; set; }
        public int GateShape { get; set; }
        public double GateShapePar1 { get; set; }
        public double[] TxLoopXYlength { get; set; }= Array.Empty<double>();
        public double[] LMWaveformTime { get; set; } = Array.Empty<double>();
        public double[] LMWaveformAmplitude { get; set; } = Array.Empty<double>();
        public double[] HMWaveformTime { get; set; } = Array.Empty<double>();
        public double[] HMWaveformAmplitude { get; set; } = Array.Empty<double>();
        public double[] LPFilter_1order { get; set; } = Array.Empty<double>();

        // Calibration and gating properties
        public double LM_DataFactor { get; set; }
        public double HM_DataFactor { get; set; }
        /// <summary>
        /// The open, close and centre time arrays are stored separately. Nothing here derives the
        /// centre times from open and close the way InvertedDataset.CalculateCentreTimes does.
        /// </summary>
        public double[] LM_GateOpenTime { get; set; } = Array.Empty<double>();
        public double[] LM_GateCloseTime { get; set; } = Array.Empty<double>();
        public double[] LM_GateCentreTime { get; set; } = Array.Empty<double>();
        public double[] HM_GateOpenTime { get; set; } = Array.Empty<double>();
        public double[] HM_GateCloseTime { get; set; } = Array.Empty<double>();
        public double[] HM_GateCentreTime { get; set; } = Array.Empty<double>();

        public double LM_GateTimeShift { get; set; }
        public double HM_GateTimeShift { get; set; }

        // Coordinate and timing properties
        public int UTMZone { get; set; }
        /// <summary>
        /// UTMZoneLetter and InstrumentType start as empty strings, and UTMZone starts as 0 until
        /// it is assigned.
        /// </summary>
        public string UTMZoneLetter { get; set; } = string.Empty;
        public string InstrumentType { get; set; } = string.Empty;
    }

    #endregion

}
