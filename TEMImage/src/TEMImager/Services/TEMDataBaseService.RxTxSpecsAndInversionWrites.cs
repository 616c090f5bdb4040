/*
 * Saves, reads and deletes RxTxSpecs records, and writes and queries InversionModel rows, in the
 * SQLite database named by _connectionString. Each method opens and disposes its own connection,
 * so calls share no connection or transaction state. Errors are mostly caught inside each method,
 * logged to the console, and turned into a fallback result: 0, null, false or a possibly partial
 * collection. SaveRxTxSpecsAsync reuses an existing row when it matches by header signature, or by
 * exact JSON when no signature is given, and otherwise inserts a new row. Inversion rows are
 * written in one transaction per call, either as an insert that skips conflicting rows or as a
 * delete-then-insert replacement for one inversion name.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MapsuiMapForScottPlot;

namespace TEMImager.Services
{
    /// <summary>
    /// Database service for TEM project data persistence
    /// </summary>
    public partial class TEMDataBaseService : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Save RxTxSpecs to database
        /// </summary>
        public async Task<long> SaveRxTxSpecsAsync(string projectName, RxTxSpecs rxTxSpecs, int? lineNumber = null, string? stbFilePath = null, string? headerSignature = null)
        {
            // Any exception in lookup or insert makes the method return 0, so callers must read 0
            // as "nothing saved" rather than as a row id.
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // The JSON-match branch below compares this exact text with stored text, so
                // serializer settings such as the indented formatting must stay the same as in
                // earlier saves or identical specs will no longer be matched.
                var rxTxSpecsJson = JsonConvert.SerializeObject(rxTxSpecs, Formatting.Indented);
                // Fixed-width UTC ISO text sorts correctly as a plain string, which the ORDER BY
                // UpdatedAt DESC queries in this class rely on; for example, "2…T09:…Z" sorts
                // before "2…T10:…Z" on the same day.
                var timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                // Only the last path segment is kept as the file name, e.g. "data/L100.stb" gives
                // "L100.stb"; an empty or null path gives null.
                var stbFileName = !string.IsNullOrEmpty(stbFilePath) ? Path.GetFileName(stbFilePath) : null;

                // EXACT SIGNATURE PRIORITY: If HeaderSignature is provided, ONLY use signature-based lookup
                // This ensures each unique RxTxSpecs gets its own distinct ID in the database
                if (!string.IsNullOrEmpty(headerSignature))
                {
                    // Look up by HeaderSignature ONLY (no fallbacks, no merging)
                    using (var existingSig = new SQLiteCommand(@"
                            SELECT RxTxSpecsId FROM RxTxSpecs 
                            WHERE ProjectName = @ProjectName AND HeaderSignature = @HeaderSignature
                            LIMIT 1", connection))
                    {
                        // A match needs both the project and the signature, so the same signature
                        // under another project still gets its own row.
                        existingSig.Parameters.AddWithValue("@ProjectName", projectName);
                        existingSig.Parameters.AddWithValue("@HeaderSignature", headerSignature);
                        var existingId = await existingSig.ExecuteScalarAsync();
                        if (existingId != null && existingId != DBNull.Value)
                        {
                            // On a signature match, the stored JSON, line number and path are left
                            // as they are, so specs that differ in content but share a signature
                            // keep the first saved content.
                            long id = Convert.ToInt64(existingId);
                            // Touch UpdatedAt to reflect reuse without changing content
                            try
                            {
                                using var touch = new SQLiteCommand("UPDATE RxTxSpecs SET UpdatedAt = @UpdatedAt WHERE RxTxSpecsId = @Id", connection);
                                touch.Parameters.AddWithValue("@UpdatedAt", timestamp);
                                touch.Parameters.AddWithValue("@Id", id);
                                await touch.ExecuteNonQueryAsync();
                            }
                            catch { }
                            return id;
                        }
                    }
                    // If no exact signature match found, continue to INSERT below (do NOT do content-based lookups)
                }
                else
                {
                    // No signature available - fall back to exact JSON match only (for backward compatibility)
                    using (var existingSig = new SQLiteCommand(@"
                            SELECT RxTxSpecsId FROM RxTxSpecs 
                            WHERE ProjectName = @ProjectName AND RxTxSpecsJson = @RxTxSpecsJson
                            LIMIT 1", connection))
                    {
                        // This branch only runs when no signature is given. The match is on the
                        // whole serialized text, so any change in any property leads to an insert.
                        existingSig.Parameters.AddWithValue("@ProjectName", projectName);
                        existingSig.Parameters.AddWithValue("@RxTxSpecsJson", rxTxSpecsJson);
                        var existingId = await existingSig.ExecuteScalarAsync();
                        if (existingId != null && existingId != DBNull.Value)
                        {
                            // Reuse here also refreshes only UpdatedAt, which moves this row to
                            // the front of the "most recent" lookup in GetRxTxSpecsAsync.
                            long id = Convert.ToInt64(existingId);
                            try
                            {
                                using var touch = new SQLiteCommand("UPDATE RxTxSpecs SET UpdatedAt = @UpdatedAt WHERE RxTxSpecsId = @Id", connection);
                                touch.Parameters.AddWithValue("@UpdatedAt", timestamp);
                                touch.Parameters.AddWithValue("@Id", id);
                                await touch.ExecuteNonQueryAsync();
                            }
                            catch { }
                            return id;
                        }
                    }
                }

                // Normalize unique constraints when inserting
                int? normalizedLine = lineNumber;
                string? normalizedStbPath = stbFilePath;
                if (lineNumber.HasValue)
                {
                    using var existingLine = new SQLiteCommand(@"
                        SELECT RxTxSpecsId FROM RxTxSpecs 
                        WHERE ProjectName = @ProjectName AND LineNumber = @LineNumber
                        LIMIT 1", connection);
                    existingLine.Parameters.AddWithValue("@ProjectName", projectName);
                    existingLine.Parameters.AddWithValue("@LineNumber", lineNumber.Value);
                    var lineExists = await existingLine.ExecuteScalarAsync();
                    if (lineExists != null && lineExists != DBNull.Value)
                    {
                        normalizedLine = null; // avoid unique violation by nulling
                    }
                }
                // The same check is made for the full STB path. On a clash both the path and the
                // derived file name are cleared, so the new row never keeps a file name without
                // its path.
                if (!string.IsNullOrEmpty(stbFilePath))
                {
                    using var existingPath = new SQLiteCommand(@"
                        SELECT RxTxSpecsId FROM RxTxSpecs 
                        WHERE ProjectName = @ProjectName AND StbFilePath = @StbFilePath
                        LIMIT 1", connection);
                    existingPath.Parameters.AddWithValue("@ProjectName", projectName);
                    existingPath.Parameters.AddWithValue("@StbFilePath", stbFilePath);
                    var pathExists = await existingPath.ExecuteScalarAsync();
                    if (pathExists != null && pathExists != DBNull.Value)
                    {
                        normalizedStbPath = null; // avoid unique violation by nulling
                        stbFileName = null;
                    }
                }

                // The INSERT and last_insert_rowid() run as one command on the same connection, so
                // the scalar read back is the id of the row just inserted.
                using var command = new SQLiteCommand(@"
                    INSERT INTO RxTxSpecs 
                    (ProjectName, LineNumber, StbFilePath, StbFileName, RxTxSpecsJson, HeaderSignature, CreatedAt, UpdatedAt) 
                    VALUES (@ProjectName, @LineNumber, @StbFilePath, @StbFileName, @RxTxSpecsJson, @HeaderSignature, @CreatedAt, @UpdatedAt);
                    SELECT last_insert_rowid();", connection);

                command.Parameters.AddWithValue("@ProjectName", projectName);
                // Null values are bound as DBNull.Value so the columns are stored as SQL NULL.
                command.Parameters.AddWithValue("@LineNumber", normalizedLine ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@StbFilePath", normalizedStbPath ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@StbFileName", stbFileName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@RxTxSpecsJson", rxTxSpecsJson);
                command.Parameters.AddWithValue("@HeaderSignature", headerSignature ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@CreatedAt", timestamp);
                command.Parameters.AddWithValue("@UpdatedAt", timestamp);

                // CreatedAt and UpdatedAt get the same timestamp on insert. Later reuse changes
                // only UpdatedAt.
                var result = await command.ExecuteScalarAsync();
                return Convert.ToInt64(result);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving RxTxSpecs: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Get RxTxSpecs from database by line number or STB file path
        /// </summary>
        public async Task<RxTxSpecs?> GetRxTxSpecsAsync(string projectName, int? lineNumber = null, string? stbFilePath = null)
        {
            // Deserialization or query errors are logged and reported as null, the same result as
            // "no row found".
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                string whereClause;
                var parameters = new List<SQLiteParameter> { new SQLiteParameter("@ProjectName", projectName) };

                // The line number takes precedence: when both a line number and a path are given,
                // the path is ignored.
                if (lineNumber.HasValue)
                {
                    // There is no ORDER BY here, so if several rows matched, ExecuteScalar would
                    // return the first row SQLite yields.
                    whereClause = @"
                        SELECT RxTxSpecsJson FROM RxTxSpecs 
                        WHERE ProjectName = @ProjectName AND LineNumber = @LineNumber";
                    parameters.Add(new SQLiteParameter("@LineNumber", lineNumber.Value));
                }
                else if (!string.IsNullOrEmpty(stbFilePath))
                {
                    whereClause = @"
                        SELECT RxTxSpecsJson FROM RxTxSpecs 
                        WHERE ProjectName = @ProjectName AND StbFilePath = @StbFilePath";
                    parameters.Add(new SQLiteParameter("@StbFilePath", stbFilePath));
                }
                else
                {
                    // Return most recent RxTxSpecs for the project
                    whereClause = @"
                    SELECT RxTxSpecsJson FROM RxTxSpecs 
                    WHERE ProjectName = @ProjectName 
                    ORDER BY UpdatedAt DESC 
                    LIMIT 1";
                }

                using var command = new SQLiteCommand(whereClause, connection);
                command.Parameters.AddRange(parameters.ToArray());

                // A NULL column or a non-string value becomes null through the "as" cast and is
                // returned as null.
                var jsonResult = await command.ExecuteScalarAsync() as string;
                if (string.IsNullOrEmpty(jsonResult))
                    return null;

                return JsonConvert.DeserializeObject<RxTxSpecs>(jsonResult);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting RxTxSpecs: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get all RxTxSpecs for a project
        /// </summary>
        public async Task<List<RxTxSpecsInfo>> GetAllRxTxSpecsAsync(string projectName)
        {
            // The list is created outside the try so that it is returned even when reading fails.
            // Rows read before an exception are kept, so the result may be partial.
            var rxTxSpecsList = new List<RxTxSpecsInfo>();

            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // The reader below reads columns by position, so this column order and the indexes
                // 0–7 must be changed together.
                using var command = new SQLiteCommand(@"
                    SELECT RxTxSpecsId, LineNumber, StbFilePath, StbFileName, RxTxSpecsJson, CreatedAt, UpdatedAt, HeaderSignature
                    FROM RxTxSpecs 
                    WHERE ProjectName = @ProjectName 
                    ORDER BY UpdatedAt DESC", connection);
                command.Parameters.AddWithValue("@ProjectName", projectName);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // A NULL JSON column makes GetString throw, which ends the whole loop through
                    // the outer catch.
                    var rxTxSpecsJson = reader.GetString(4);
                    var rxTxSpecs = JsonConvert.DeserializeObject<RxTxSpecs>(rxTxSpecsJson);
                    
                    // Read HeaderSignature with explicit error handling
                    string? headerSig = null;
                    // The signature is read in its own try so that a failure there leaves it null
                    // instead of dropping the row.
                    try
                    {
                        headerSig = reader.IsDBNull(7) ? null : reader.GetString(7);
                    }
                    catch
                    {
                    }
                    
                    // Rows whose JSON deserializes to null, such as the literal text "null", are
                    // left out of the result.
                    if (rxTxSpecs != null)
                    {
                        rxTxSpecsList.Add(new RxTxSpecsInfo
                        {
                            RxTxSpecsId = reader.GetInt64(0),
                            ProjectName = projectName,
                            LineNumber = reader.IsDBNull(1) ? null : reader.GetInt32(1),
                            StbFilePath = reader.IsDBNull(2) ? null : reader.GetString(2),
                            StbFileName = reader.IsDBNull(3) ? null : reader.GetString(3),
                            HeaderSignature = headerSig,
                            RxTxSpecs = rxTxSpecs,
                            CreatedAt = ParseUtc(reader.GetString(5)),
                            UpdatedAt = ParseUtc(reader.GetString(6))
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting all RxTxSpecs: {ex.Message}");
            }
            return rxTxSpecsList;
        }

        /// <summary>
        /// Delete RxTxSpecs from database
        /// </summary>
        public async Task<bool> DeleteRxTxSpecsAsync(string projectName, int? lineNumber = null, string? stbFilePath = null)
        {
            // The result is true only when at least one row was deleted. False means either no
            // match or an error.
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                string whereClause;
                var parameters = new List<SQLiteParameter> { new SQLiteParameter("@ProjectName", projectName) };

                // The key precedence is the same as in GetRxTxSpecsAsync: line number first, then
                // path.
                if (lineNumber.HasValue)
                {
                    whereClause = "DELETE FROM RxTxSpecs WHERE ProjectName = @ProjectName AND LineNumber = @LineNumber";
                    parameters.Add(new SQLiteParameter("@LineNumber", lineNumber.Value));
                }
                else if (!string.IsNullOrEmpty(stbFilePath))
                {
                    whereClause = "DELETE FROM RxTxSpecs WHERE ProjectName = @ProjectName AND StbFilePath = @StbFilePath";
                    parameters.Add(new SQLiteParameter("@StbFilePath", stbFilePath));
                }
                else
                {
                    // With neither a line number nor a path, every RxTxSpecs row of the project is
                    // deleted.
                    whereClause = "DELETE FROM RxTxSpecs WHERE ProjectName = @ProjectName";
                }

                using var command = new SQLiteCommand(whereClause, connection);
                command.Parameters.AddRange(parameters.ToArray());

                var rowsAffected = await command.ExecuteNonQueryAsync();
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting RxTxSpecs: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Insert inversion model data with duplicate checking
        /// Inserts InversionModel with auto-assigned InversionID field
        /// InversionID is automatically assigned by SQLite as PRIMARY KEY AUTOINCREMENT
        /// </summary>
        public async Task<bool> InsertInversionModelAsync(IEnumerable<InversionModel> inversionModels)
        {
            // An empty input returns true without opening a connection.
            if (!inversionModels.Any())
                return true;

            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // All inserts share one transaction. If any statement throws, the transaction is
                // disposed without a commit and none of the rows from this call are kept.
                using var transaction = connection.BeginTransaction();
                // One command is reused for every model, with its parameters rebuilt per row.
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                
                // INSERT with auto-assigned InversionID field (do NOT include InversionID in INSERT statement)
                // SQLite automatically assigns a unique InversionID as PRIMARY KEY AUTOINCREMENT
                command.CommandText = @"
                    INSERT OR IGNORE INTO InversionModel (
            InversionName, LineNumber, AverageDataID, UTMx, UTMy, UTMz, Elevation, Latitude, Longitude, DOI, DataFit,
                        Resistivity, Thickness, Datasets, ProfileLocalDistance
                    ) VALUES (
            @InversionName, @LineNumber, @AverageDataID, @UTMx, @UTMy, @UTMz, @Elevation, @Latitude, @Longitude, @DOI, @DataFit,
                        @Resistivity, @Thickness, @Datasets, @ProfileLocalDistance
                    )";

                int insertedCount = 0;

                foreach (var model in inversionModels)
                {
                    // Skip models without a valid AverageDataID (no match)
                    if (model.AverageDataID <= 0)
                        continue;

                    // This runs before any parameter is read from the model, so the values bound
                    // below reflect the model as that call leaves it.
                    model.CalculateAllCentreTimes();

                    // Clearing is needed because the command is reused. Without it, AddWithValue
                    // would keep adding the same parameter names each time through the loop.
                    command.Parameters.Clear();

                    command.Parameters.AddWithValue("@InversionName", model.InversionName);
                    command.Parameters.AddWithValue("@LineNumber", model.LineNumber);
                    command.Parameters.AddWithValue("@AverageDataID", model.AverageDataID);
                    command.Parameters.AddWithValue("@UTMx", model.UTMx);
                    command.Parameters.AddWithValue("@UTMy", model.UTMy);
                    command.Parameters.AddWithValue("@UTMz", model.UTMz);
                    // Nullable values such as Elevation, DOI and DataFit are stored as SQL NULL
                    // when they have no value.
                    command.Parameters.AddWithValue("@Elevation", model.Elevation ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@Latitude", model.Latitude);
                    command.Parameters.AddWithValue("@Longitude", model.Longitude);
                    command.Parameters.AddWithValue("@DOI", model.DOI ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@DataFit", model.DataFit ?? (object)DBNull.Value);
                    // A null or empty Resistivity list is stored as NULL rather than "[]". A
                    // non-empty list is stored as JSON text. Thickness below follows the same
                    // rule.
                    command.Parameters.AddWithValue("@Resistivity", model.Resistivity?.Any() == true ?
                        JsonConvert.SerializeObject(model.Resistivity) : (object)DBNull.Value);
                    command.Parameters.AddWithValue("@Thickness", model.Thickness?.Any() == true ?
                        JsonConvert.SerializeObject(model.Thickness) : (object)DBNull.Value);
                    // Datasets is always serialized. A null value is stored as the JSON text
                    // "null", not as SQL NULL.
                    command.Parameters.AddWithValue("@Datasets", JsonConvert.SerializeObject(model.Datasets));
                    command.Parameters.AddWithValue("@ProfileLocalDistance", model.ProfileLocalDistance);

                    var result = await command.ExecuteNonQueryAsync();
                    if (result > 0)
                    {
                        insertedCount++;
                    }
                }

                // The commit happens only after every model has been processed. insertedCount
                // counts only rows that were actually written.
                await transaction.CommitAsync();
                Console.WriteLine($"INSERT DEBUG: Inserted {insertedCount} new inversion models with auto-assigned InversionID");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting inversion models: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Replace InversionModel records for a specific inversion name
        /// Deletes existing models with the same InversionName and inserts the new ones
        /// This maintains one set of InversionID values per inversion per project
        /// </summary>
        public async Task<bool> ReplaceInversionModelsAsync(string inversionName, IEnumerable<InversionModel> inversionModels)
        {
            // An empty name throws before the try, so this ArgumentException reaches the caller
            // instead of becoming a false result.
            if (string.IsNullOrEmpty(inversionName))
                throw new ArgumentException("InversionName cannot be null or empty", nameof(inversionName));

            // The input is copied to a list so it is enumerated only once, for both the emptiness
            // check and the insert loop.
            var modelsList = inversionModels.ToList();
            if (!modelsList.Any())
                return true;

            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                using var transaction = connection.BeginTransaction();
                
                // The inner catch rolls back the delete and any inserts made so far, then rethrows
                // to the outer catch, which logs and returns false. The old rows survive a failed
                // replace.
                try
                {
                    // STEP 1: Delete existing models with this inversion name
                    using var deleteCommand = new SQLiteCommand(@"
                        DELETE FROM InversionModel 
                        WHERE InversionName = @InversionName", connection, transaction);
                    deleteCommand.Parameters.AddWithValue("@InversionName", inversionName);
                    int deletedCount = await deleteCommand.ExecuteNonQueryAsync();
                    Console.WriteLine($"REPLACE DEBUG: Deleted {deletedCount} existing models for inversion '{inversionName}'");

                    // STEP 2: Insert new models
                    using var insertCommand = new SQLiteCommand(@"
                        INSERT INTO InversionModel (
                InversionName, LineNumber, AverageDataID, UTMx, UTMy, UTMz, Elevation, Latitude, Longitude, DOI, DataFit,
                            Resistivity, Thickness, Datasets, ProfileLocalDistance
                        ) VALUES (
                @InversionName, @LineNumber, @AverageDataID, @UTMx, @UTMy, @UTMz, @Elevation, @Latitude, @Longitude, @DOI, @DataFit,
                            @Resistivity, @Thickness, @Datasets, @ProfileLocalDistance
                        )", connection, transaction);

                    int insertedCount = 0;
                    foreach (var model in modelsList)
                    {
                        model.CalculateAllCentreTimes();

                        insertCommand.Parameters.Clear();
                        // Each row gets the model's own InversionName, not the inversionName
                        // argument. A model whose name differs is stored under that name, and a
                        // later replace for the argument's name will not delete it.
                        insertCommand.Parameters.AddWithValue("@InversionName", model.InversionName);
                        insertCommand.Parameters.AddWithValue("@LineNumber", model.LineNumber);
                        insertCommand.Parameters.AddWithValue("@AverageDataID", model.AverageDataID);
                        insertCommand.Parameters.AddWithValue("@UTMx", model.UTMx);
                        insertCommand.Parameters.AddWithValue("@UTMy", model.UTMy);
                        insertCommand.Parameters.AddWithValue("@UTMz", model.UTMz);
                        insertCommand.Parameters.AddWithValue("@Elevation", model.Elevation ?? (object)DBNull.Value);
                        insertCommand.Parameters.AddWithValue("@Latitude", model.Latitude);
                        insertCommand.Parameters.AddWithValue("@Longitude", model.Longitude);
                        insertCommand.Parameters.AddWithValue("@DOI", model.DOI ?? (object)DBNull.Value);
                        insertCommand.Parameters.AddWithValue("@DataFit", model.DataFit ?? (object)DBNull.Value);
                        insertCommand.Parameters.AddWithValue("@Resistivity", model.Resistivity?.Any() == true ?
                            JsonConvert.SerializeObject(model.Resistivity) : (object)DBNull.Value);
                        insertCommand.Parameters.AddWithValue("@Thickness", model.Thickness?.Any() == true ?
                            JsonConvert.SerializeObject(model.Thickness) : (object)DBNull.Value);
                        insertCommand.Parameters.AddWithValue("@Datasets", JsonConvert.SerializeObject(model.Datasets));
                        insertCommand.Parameters.AddWithValue("@ProfileLocalDistance", model.ProfileLocalDistance);

                        await insertCommand.ExecuteNonQueryAsync();
                        // Every model is counted here, since a failed insert throws instead of
                        // being skipped.
                        insertedCount++;
                    }

                    await transaction.CommitAsync();
                    Console.WriteLine($"REPLACE DEBUG: Inserted {insertedCount} new models for inversion '{inversionName}'");
                    return true;
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error replacing inversion models: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the distinct AverageDataID values stored under one inversion name. The HashSet
        /// collapses repeats, NULL values are skipped, and on error the set holds whatever was read
        /// before the failure, possibly nothing.
        /// </summary>
        public async Task<HashSet<long>> GetAverageDataIdsForInversionNameAsync(string inversionName)
        {
            var result = new HashSet<long>();
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                using var command = new SQLiteCommand("SELECT AverageDataID FROM InversionModel WHERE InversionName = @InversionName", connection);
                command.Parameters.AddWithValue("@InversionName", inversionName);
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    if (!reader.IsDBNull(0))
                        result.Add(reader.GetInt64(0));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error querying AverageDataIDs for inversion '{inversionName}': {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Get a list of distinct InversionName values that start with a given prefix.
        /// Used to compute the next incremental UTM/LT inversion name.
        /// </summary>
        public async Task<List<string>> GetInversionNamesByPrefixAsync(string prefix)
        {
            // On any error the names collected so far are returned, which may be an empty list.
            var names = new List<string>();
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // The prefix is joined to the % wildcard inside SQL, so prefix "UTM" matches names
                // such as "UTM1" and "UTM12". SQLite's default LIKE ignores ASCII case, and
                // DISTINCT returns each name once.
                using var command = new SQLiteCommand("SELECT DISTINCT InversionName FROM InversionModel WHERE InversionName LIKE @Prefix || '%'", connection);
                command.Parameters.AddWithValue("@Prefix", prefix);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // GetString assumes InversionName is non-NULL text. A NULL name would throw
                    // and end the read through the catch.
                    names.Add(reader.GetString(0));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error listing inversion names by prefix '{prefix}': {ex.Message}");
            }
            return names;
        }
    }
}
