/*
 * Stores survey lines and raw stack measurements in a SQLite database. Survey lines are written,
 * read and deleted by LineNumber. Each method opens its own connection from _connectionString,
 * runs parameterized SQL and disposes the connection on return, so no connection or transaction is
 * shared between calls. Failures are caught and written to the console, then turned into false, a
 * possibly partial list, or null instead of an exception. The two bulk writers for measurements
 * differ only in whether RawDataId is written. Both run ApplyBulkPragmasAsync, wrap the whole
 * batch in one transaction, and rebind a single prepared command for each measurement. Times are
 * stored as invariant text in one fixed format.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TEMImager.Services
{
    /// <summary>
    /// Core database service for TEM data operations.
    /// Uses SQLite with LineNumber (integer) as the primary identifier for survey lines.
    /// </summary>
    public partial class TEMDataBaseService : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Upsert survey line data using LineNumber
        /// </summary>
        public async Task<bool> UpsertSurveyLineAsync(SurveyLine surveyLine)
        {
            // Any failure, whether opening the connection, a missing table or a constraint error,
            // is reduced to false after logging. Callers see only success or failure, never the
            // exception itself.
            try
            {
                // A fresh connection per call, disposed when the method returns; nothing keeps a
                // connection open between calls.
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // SQLite accepts ON CONFLICT(LineNumber) only when LineNumber has a unique index
                // or constraint. On a clash the existing row is updated in place, so it keeps its
                // LineId and any column not listed. excluded.* refers to the values this statement
                // tried to insert.
                var command = new SQLiteCommand(@"
                    INSERT INTO SurveyLines 
                    (LineNumber, StartTime, EndTime, StartUtmX, StartUtmY, EndUtmX, EndUtmY)
                    VALUES (@LineNumber, @StartTime, @EndTime, @StartUtmX, @StartUtmY, @EndUtmX, @EndUtmY)
                    ON CONFLICT(LineNumber) DO UPDATE SET 
                        StartTime = excluded.StartTime,
                        EndTime = excluded.EndTime,
                        StartUtmX = excluded.StartUtmX,
                        StartUtmY = excluded.StartUtmY,
                        EndUtmX = excluded.EndUtmX,
                        EndUtmY = excluded.EndUtmY
                ", connection);

                // LineId is not sent: a new row gets its id from the table definition, and an
                // existing row keeps its own.
                command.Parameters.AddWithValue("@LineNumber", surveyLine.LineNumber);
                // The custom format writes T and Z as literal characters and does no time-zone
                // conversion, so the text reflects whatever clock the DateTime carries. Precision
                // below one millisecond is dropped. Invariant culture keeps digits and separators
                // identical on every machine, and the fixed width makes the text sort in time
                // order.
                command.Parameters.AddWithValue("@StartTime", surveyLine.StartTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@EndTime", surveyLine.EndTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@StartUtmX", surveyLine.StartUtmX);
                command.Parameters.AddWithValue("@StartUtmY", surveyLine.StartUtmY);
                command.Parameters.AddWithValue("@EndUtmX", surveyLine.EndUtmX);
                command.Parameters.AddWithValue("@EndUtmY", surveyLine.EndUtmY);

                // The affected-row count is ignored, so both the insert path and the update path
                // return true.
                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error upserting survey line: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get all survey lines
        /// </summary>
        public async Task<List<SurveyLine>> GetAllSurveyLinesAsync()
        {
            // Created before the try so that rows read before an error are still returned.
            var surveyLines = new List<SurveyLine>();

            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // Rows come back ascending by LineNumber. The ordinal reads below depend on the
                // column order in this SELECT, so changing the column list means changing those
                // indexes too.
                var command = new SQLiteCommand(@"
                    SELECT LineId, LineNumber, StartTime, EndTime, StartUtmX, StartUtmY, EndUtmX, EndUtmY 
                    FROM SurveyLines 
                    ORDER BY LineNumber", connection);

                using var reader = await command.ExecuteReaderAsync();
                // If a column holds NULL or a value the typed getter cannot convert, the getter
                // throws and the loop stops. The caller then gets the lines read so far, for
                // example two of five if the third row is bad, and only a console message records
                // it.
                while (await reader.ReadAsync())
                {
                    surveyLines.Add(new SurveyLine
                    {
                        LineId = reader.GetInt32(0),
                        LineNumber = reader.GetInt32(1),
                        StartTime = ParseUtc(reader.GetString(2)),
                        EndTime = ParseUtc(reader.GetString(3)),
                        StartUtmX = reader.GetDouble(4),
                        StartUtmY = reader.GetDouble(5),
                        EndUtmX = reader.GetDouble(6),
                        EndUtmY = reader.GetDouble(7)
                    });
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed here. An empty result can therefore mean either no survey
                // lines or a failure before the first row was read.
                Console.WriteLine($"Error getting survey lines: {ex.Message}");
            }

            return surveyLines;
        }

        /// <summary>
        /// Delete survey line by LineNumber
        /// </summary>
        public async Task<bool> DeleteSurveyLineAsync(int lineNumber)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                // Only SurveyLines is touched by this statement; it matches rows by LineNumber,
                // not by LineId.
                var command = new SQLiteCommand("DELETE FROM SurveyLines WHERE LineNumber = @LineNumber", connection);
                command.Parameters.AddWithValue("@LineNumber", lineNumber);

                int rowsAffected = await command.ExecuteNonQueryAsync();
                // True only when at least one row matched. An unknown line number and a failed
                // delete both give false.
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting survey line {lineNumber}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get survey line by LineNumber
        /// </summary>
        public async Task<SurveyLine?> GetSurveyLineAsync(int lineNumber)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                var command = new SQLiteCommand(@"
                    SELECT LineId, LineNumber, StartTime, EndTime, StartUtmX, StartUtmY, EndUtmX, EndUtmY 
                    FROM SurveyLines 
                    WHERE LineNumber = @LineNumber", connection);
                command.Parameters.AddWithValue("@LineNumber", lineNumber);

                using var reader = await command.ExecuteReaderAsync();
                // Only the first row is read; with LineNumber unique there is at most one.
                if (await reader.ReadAsync())
                {
                    return new SurveyLine
                    {
                        LineId = reader.GetInt32(0),
                        LineNumber = reader.GetInt32(1),
                        StartTime = ParseUtc(reader.GetString(2)),
                        EndTime = ParseUtc(reader.GetString(3)),
                        StartUtmX = reader.GetDouble(4),
                        StartUtmY = reader.GetDouble(5),
                        EndUtmX = reader.GetDouble(6),
                        EndUtmY = reader.GetDouble(7)
                    };
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting survey line: {ex.Message}");
            }

            // Reached both when no row matched and when an exception was logged. A null result
            // alone does not tell the caller which of these happened.
            return null;
        }

        /// <summary>
        /// Upsert raw stack data measurements using RawDataId as primary key.
        /// Uses INSERT OR REPLACE to update existing records when RawDataId is provided.
        /// This method preserves the RawDataId from the input data.
        /// </summary>
        public async Task<bool> UpsertRawStackDataAsync(IEnumerable<RawStackData> measurements)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                // Runs on this connection before the transaction begins, so whatever it sets is in
                // place for the whole batch.
                await ApplyBulkPragmasAsync(connection);

                // One transaction covers every measurement. The batch is therefore all-or-nothing,
                // and SQLite commits once rather than once per row.
                using var transaction = connection.BeginTransaction();
                // SQLite's INSERT OR REPLACE deletes any row that clashes on the primary key or on
                // any other unique constraint, then inserts the new one. Columns missing from the
                // list take their defaults rather than keeping old values. A clash on another
                // unique column can also remove a row that has a different RawDataId.
                try
                {
                    // Use INSERT OR REPLACE with RawDataId as primary key to preserve unique identifiers
                    using var command = new SQLiteCommand(@"
                        INSERT OR REPLACE INTO RawStackData 
                        (RawDataId,LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, Channel, Current, Voltage_out, Voltage_in, TxTemp, speed, GateIndex, VoltageValues, VoltageValuesSTD, InUseFlag, WaterDepth, RxTxDistance, RxTxDistanceBField, RxTxDistanceGPSBased, RxCoilHeight, TxCoilHeight, RxTxSpecsId, AuxGpsLatitude, AuxGpsLongitude, AuxGpsElevation, ProfileDistance, TotalSurveyDistance) 
                        VALUES (@RawDataId,@LineNumber, @StationId, @UtmX, @UtmY, @UtmZ, @Latitude, @Longitude, @Elevation, @Timestamp, @Channel, @Current, @Voltage_out, @Voltage_in, @TxTemp, @speed, @GateIndex, @VoltageValues, @VoltageValuesSTD, @InUseFlag, @WaterDepth, @RxTxDistance, @RxTxDistanceBField, @RxTxDistanceGPSBased, @RxCoilHeight, @TxCoilHeight, @RxTxSpecsId, @AuxGpsLatitude, @AuxGpsLongitude, @AuxGpsElevation, @ProfileDistance, @TotalSurveyDistance)",
                        connection, transaction);

                    // Parameters are created once with fixed types, and only their values change
                    // per row. Together with Prepare this lets the statement be compiled a single
                    // time. Each name must match its placeholder in the SQL exactly.
                    var pRawDataId = command.Parameters.Add("@RawDataId", System.Data.DbType.Int64);
                    var pLineNumber = command.Parameters.Add("@LineNumber", System.Data.DbType.Int32);
                    var pStationId = command.Parameters.Add("@StationId", System.Data.DbType.String);
                    var pUtmX = command.Parameters.Add("@UtmX", System.Data.DbType.Double);
                    var pUtmY = command.Parameters.Add("@UtmY", System.Data.DbType.Double);
                    // Object-typed parameters leave the provider to take the type from the value
                    // actually set, which covers both a number and DBNull.
                    var pUtmZ = command.Parameters.Add("@UtmZ", System.Data.DbType.Object);
                    var pLatitude = command.Parameters.Add("@Latitude", System.Data.DbType.Object);
                    var pLongitude = command.Parameters.Add("@Longitude", System.Data.DbType.Object);
                    var pElevation = command.Parameters.Add("@Elevation", System.Data.DbType.Object);
                    var pTimestamp = command.Parameters.Add("@Timestamp", System.Data.DbType.String);
                    var pChannel = command.Parameters.Add("@Channel", System.Data.DbType.String);
                    var pCurrent = command.Parameters.Add("@Current", System.Data.DbType.Double);
                    var pVoltageOut = command.Parameters.Add("@Voltage_out", System.Data.DbType.Double);
                    var pVoltageIn = command.Parameters.Add("@Voltage_in", System.Data.DbType.Double);
                    var pTxTemp = command.Parameters.Add("@TxTemp", System.Data.DbType.Double);
                    var pSpeed = command.Parameters.Add("@speed", System.Data.DbType.Double);
                    var pGateIndex = command.Parameters.Add("@GateIndex", System.Data.DbType.String);
                    var pVoltageValues = command.Parameters.Add("@VoltageValues", System.Data.DbType.String);
                    var pVoltageValuesSTD = command.Parameters.Add("@VoltageValuesSTD", System.Data.DbType.Object);
                    var pInUseFlag = command.Parameters.Add("@InUseFlag", System.Data.DbType.String);
                    var pWaterDepth = command.Parameters.Add("@WaterDepth", System.Data.DbType.Object);
                    var pRxTxDistance = command.Parameters.Add("@RxTxDistance", System.Data.DbType.Double);
                    var pRxTxDistanceB = command.Parameters.Add("@RxTxDistanceBField", System.Data.DbType.Double);
                    var pRxTxDistanceGPS = command.Parameters.Add("@RxTxDistanceGPSBased", System.Data.DbType.Double);
                    var pRxCoilHeight = command.Parameters.Add("@RxCoilHeight", System.Data.DbType.Double);
                    var pTxCoilHeight = command.Parameters.Add("@TxCoilHeight", System.Data.DbType.Double);
                    var pRxTxSpecsId = command.Parameters.Add("@RxTxSpecsId", System.Data.DbType.Int64);
                    var pAuxGpsLat = command.Parameters.Add("@AuxGpsLatitude", System.Data.DbType.Double);
                    var pAuxGpsLon = command.Parameters.Add("@AuxGpsLongitude", System.Data.DbType.Double);
                    var pAuxGpsEle = command.Parameters.Add("@AuxGpsElevation", System.Data.DbType.Double);
                    var pProfileDistance = command.Parameters.Add("@ProfileDistance", System.Data.DbType.Double);
                    var pTotalSurveyDistance = command.Parameters.Add("@TotalSurveyDistance", System.Data.DbType.Double);
                    command.Prepare();

                    int processedCount = 0;
                    // The sequence is enumerated once, lazily. An exception thrown while
                    // enumerating it also reaches the rollback. An empty sequence commits an empty
                    // transaction and still returns true.
                    foreach (var measurement in measurements)
                    {
                        // List-like fields are stored as JSON text. Json.NET serializes a null
                        // object as the text null, so only VoltageValuesSTD, which is checked
                        // first, becomes a real SQL NULL.
                        var gateIndexJson = JsonConvert.SerializeObject(measurement.GateIndex);
                        var voltageValuesJson = JsonConvert.SerializeObject(measurement.VoltageValues);
                        var voltageValuesSTDJson = measurement.VoltageValuesSTD != null
                            ? JsonConvert.SerializeObject(measurement.VoltageValuesSTD)
                            : null;
                        var inUseFlagJson = JsonConvert.SerializeObject(measurement.InUseFlag);

                        // Every parameter is reassigned for every measurement. A value left unset
                        // here would silently keep the previous row's value, because the same
                        // command is reused.
                        pRawDataId.Value = (object)measurement.RawDataId;
                        pLineNumber.Value = (object)measurement.LineNumber;
                        pStationId.Value = (object)measurement.StationId;
                        pUtmX.Value = (object)measurement.UtmX;
                        pUtmY.Value = (object)measurement.UtmY;
                        pUtmZ.Value = (object)measurement.UtmZ;
                        // Nullable fields map a missing value to DBNull.Value, the ADO.NET marker
                        // for SQL NULL, so the column stores NULL rather than a default number.
                        pLatitude.Value = (object?)measurement.Latitude ?? DBNull.Value;
                        pLongitude.Value = (object?)measurement.Longitude ?? DBNull.Value;
                        pElevation.Value = (object?)measurement.Elevation ?? DBNull.Value;
                        // Uses the same text format as survey line times, so timestamps in both
                        // tables compare and sort as strings in one way.
                        pTimestamp.Value = (object)measurement.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                        pChannel.Value = (object)measurement.Channel;
                        pCurrent.Value = (object)measurement.Current;
                        pVoltageOut.Value = (object)measurement.Voltage_out;
                        pVoltageIn.Value = (object)measurement.Voltage_in;
                        pTxTemp.Value = (object)measurement.TxTemp;
                        pSpeed.Value = (object)measurement.speed;
                        pGateIndex.Value = (object)gateIndexJson;
                        pVoltageValues.Value = (object)voltageValuesJson;
                        pVoltageValuesSTD.Value = (object?)voltageValuesSTDJson ?? DBNull.Value;
                        pInUseFlag.Value = (object)inUseFlagJson;
                        pWaterDepth.Value = (object?)measurement.WaterDepth ?? DBNull.Value;
                        pRxTxDistance.Value = (object)measurement.RxTxDistance;
                        pRxTxDistanceB.Value = (object)measurement.RxTxDistanceBField;
                        pRxTxDistanceGPS.Value = (object)measurement.RxTxDistanceGPSBased;
                        pRxCoilHeight.Value = (object)measurement.RxCoilHeight;
                        pTxCoilHeight.Value = (object)measurement.TxCoilHeight;
                        pRxTxSpecsId.Value = (object?)measurement.RxTxSpecsId ?? DBNull.Value;
                        pAuxGpsLat.Value = (object?)measurement.AuxGpsLatitude ?? DBNull.Value;
                        pAuxGpsLon.Value = (object?)measurement.AuxGpsLongitude ?? DBNull.Value;
                        pAuxGpsEle.Value = (object?)measurement.AuxGpsElevation ?? DBNull.Value;
                        pProfileDistance.Value = (object)measurement.ProfileDistance;
                        pTotalSurveyDistance.Value = (object)measurement.TotalSurveyDistance;

                        // Each row executes on its own. None of the rows is visible to other
                        // connections until Commit.
                        await command.ExecuteNonQueryAsync();
                        processedCount++;
                    }

                    transaction.Commit();
                    // The count serves only this log line. It equals the number of measurements
                    // enumerated, since any failed row leaves through the catch before this point.
                    Console.WriteLine($"UPSERT DEBUG: Processed {processedCount} raw stack data records with preserved RawDataId");
                    return true;
                }
                catch
                {
                    // Rollback undoes every row written so far in this batch. The rethrow passes
                    // the error to the outer catch, which logs it and returns false.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error upserting raw measurements: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Simple insert only raw stack data measurements (no updates).
        /// This method ignores any existing RawDataId and lets SQLite auto-assign new unique identifiers.
        /// Use this for new data that doesn't have existing IDs.
        /// </summary>
        public async Task<bool> InsertRawStackDataAsync(IEnumerable<RawStackData> measurements)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                await ApplyBulkPragmasAsync(connection);

                // Again one transaction for the whole batch, so either every measurement is
                // inserted or none are.
                using var transaction = connection.BeginTransaction();
                // A plain INSERT aborts on any unique-constraint clash. One duplicate therefore
                // rolls back every row of this batch, unlike the replace behaviour of the upsert.
                try
                {
                    // Pure INSERT - no RawDataId specified, letting SQLite auto-assign
                    using var command = new SQLiteCommand(@"
                        INSERT INTO RawStackData 
                        (LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, Channel, Current, Voltage_out, Voltage_in, TxTemp, speed, GateIndex, VoltageValues, VoltageValuesSTD, InUseFlag, WaterDepth, RxTxDistance, RxTxDistanceBField, RxTxDistanceGPSBased, RxCoilHeight, TxCoilHeight, RxTxSpecsId, AuxGpsLatitude, AuxGpsLongitude, AuxGpsElevation, ProfileDistance, TotalSurveyDistance) 
                        VALUES (@LineNumber, @StationId, @UtmX, @UtmY, @UtmZ, @Latitude, @Longitude, @Elevation, @Timestamp, @Channel, @Current, @Voltage_out, @Voltage_in, @TxTemp, @speed, @GateIndex, @VoltageValues, @VoltageValuesSTD, @InUseFlag, @WaterDepth, @RxTxDistance, @RxTxDistanceBField, @RxTxDistanceGPSBased, @RxCoilHeight, @TxCoilHeight, @RxTxSpecsId, @AuxGpsLatitude, @AuxGpsLongitude, @AuxGpsElevation, @ProfileDistance, @TotalSurveyDistance)",
                        connection, transaction);

                    // This list is the upsert's parameter list without RawDataId. Both lists must
                    // stay in step with their column lists when a column is added.
                    var pLineNumber = command.Parameters.Add("@LineNumber", System.Data.DbType.Int32);
                    var pStationId = command.Parameters.Add("@StationId", System.Data.DbType.String);
                    var pUtmX = command.Parameters.Add("@UtmX", System.Data.DbType.Double);
                    var pUtmY = command.Parameters.Add("@UtmY", System.Data.DbType.Double);
                    var pUtmZ = command.Parameters.Add("@UtmZ", System.Data.DbType.Object);
                    var pLatitude = command.Parameters.Add("@Latitude", System.Data.DbType.Object);
                    var pLongitude = command.Parameters.Add("@Longitude", System.Data.DbType.Object);
                    var pElevation = command.Parameters.Add("@Elevation", System.Data.DbType.Object);
                    var pTimestamp = command.Parameters.Add("@Timestamp", System.Data.DbType.String);
                    var pChannel = command.Parameters.Add("@Channel", System.Data.DbType.String);
                    var pCurrent = command.Parameters.Add("@Current", System.Data.DbType.Double);
                    var pVoltageOut = command.Parameters.Add("@Voltage_out", System.Data.DbType.Double);
                    var pVoltageIn = command.Parameters.Add("@Voltage_in", System.Data.DbType.Double);
                    var pTxTemp = command.Parameters.Add("@TxTemp", System.Data.DbType.Double);
                    var pSpeed = command.Parameters.Add("@speed", System.Data.DbType.Double);
                    var pGateIndex = command.Parameters.Add("@GateIndex", System.Data.DbType.String);
                    var pVoltageValues = command.Parameters.Add("@VoltageValues", System.Data.DbType.String);
                    var pVoltageValuesSTD = command.Parameters.Add("@VoltageValuesSTD", System.Data.DbType.Object);
                    var pInUseFlag = command.Parameters.Add("@InUseFlag", System.Data.DbType.String);
                    var pWaterDepth = command.Parameters.Add("@WaterDepth", System.Data.DbType.Object);
                    var pRxTxDistance = command.Parameters.Add("@RxTxDistance", System.Data.DbType.Double);
                    var pRxTxDistanceB = command.Parameters.Add("@RxTxDistanceBField", System.Data.DbType.Double);
                    var pRxTxDistanceGPS = command.Parameters.Add("@RxTxDistanceGPSBased", System.Data.DbType.Double);
                    var pRxCoilHeight = command.Parameters.Add("@RxCoilHeight", System.Data.DbType.Double);
                    var pTxCoilHeight = command.Parameters.Add("@TxCoilHeight", System.Data.DbType.Double);
                    var pRxTxSpecsId = command.Parameters.Add("@RxTxSpecsId", System.Data.DbType.Int64);
                    var pAuxGpsLat = command.Parameters.Add("@AuxGpsLatitude", System.Data.DbType.Double);
                    var pAuxGpsLon = command.Parameters.Add("@AuxGpsLongitude", System.Data.DbType.Double);
                    var pAuxGpsEle = command.Parameters.Add("@AuxGpsElevation", System.Data.DbType.Double);
                    var pProfileDistance = command.Parameters.Add("@ProfileDistance", System.Data.DbType.Double);
                    var pTotalSurveyDistance = command.Parameters.Add("@TotalSurveyDistance", System.Data.DbType.Double);
                    // Compiled once, then executed once per measurement with new values.
                    command.Prepare();

                    int insertedCount = 0;
                    foreach (var measurement in measurements)
                    {
                        // Same serialization rules as the upsert: VoltageValuesSTD alone can
                        // become SQL NULL, and the other lists are always written as JSON text.
                        var gateIndexJson = JsonConvert.SerializeObject(measurement.GateIndex);
                        var voltageValuesJson = JsonConvert.SerializeObject(measurement.VoltageValues);
                        var voltageValuesSTDJson = measurement.VoltageValuesSTD != null
                            ? JsonConvert.SerializeObject(measurement.VoltageValuesSTD)
                            : null;
                        var inUseFlagJson = JsonConvert.SerializeObject(measurement.InUseFlag);

                        // RawDataId on the input objects is neither read nor written back. After
                        // the insert, those objects do not carry the ids the table assigned.
                        pLineNumber.Value = (object)measurement.LineNumber;
                        pStationId.Value = (object)measurement.StationId;
                        pUtmX.Value = (object)measurement.UtmX;
                        pUtmY.Value = (object)measurement.UtmY;
                        pUtmZ.Value = (object)measurement.UtmZ;
                        pLatitude.Value = (object?)measurement.Latitude ?? DBNull.Value;
                        pLongitude.Value = (object?)measurement.Longitude ?? DBNull.Value;
                        pElevation.Value = (object?)measurement.Elevation ?? DBNull.Value;
                        pTimestamp.Value = (object)measurement.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                        pChannel.Value = (object)measurement.Channel;
                        pCurrent.Value = (object)measurement.Current;
                        pVoltageOut.Value = (object)measurement.Voltage_out;
                        pVoltageIn.Value = (object)measurement.Voltage_in;
                        pTxTemp.Value = (object)measurement.TxTemp;
                        pSpeed.Value = (object)measurement.speed;
                        pGateIndex.Value = (object)gateIndexJson;
                        pVoltageValues.Value = (object)voltageValuesJson;
                        pVoltageValuesSTD.Value = (object?)voltageValuesSTDJson ?? DBNull.Value;
                        pInUseFlag.Value = (object)inUseFlagJson;
                        pWaterDepth.Value = (object?)measurement.WaterDepth ?? DBNull.Value;
                        pRxTxDistance.Value = (object)measurement.RxTxDistance;
                        pRxTxDistanceB.Value = (object)measurement.RxTxDistanceBField;
                        pRxTxDistanceGPS.Value = (object)measurement.RxTxDistanceGPSBased;
                        pRxCoilHeight.Value = (object)measurement.RxCoilHeight;
                        pTxCoilHeight.Value = (object)measurement.TxCoilHeight;
                        pRxTxSpecsId.Value = (object?)measurement.RxTxSpecsId ?? DBNull.Value;
                        pAuxGpsLat.Value = (object?)measurement.AuxGpsLatitude ?? DBNull.Value;
                        pAuxGpsLon.Value = (object?)measurement.AuxGpsLongitude ?? DBNull.Value;
                        pAuxGpsEle.Value = (object?)measurement.AuxGpsElevation ?? DBNull.Value;
                        pProfileDistance.Value = (object)measurement.ProfileDistance;
                        pTotalSurveyDistance.Value = (object)measurement.TotalSurveyDistance;

                        // The generated id of each row is not retrieved, so callers that need it
                        // must query the table afterwards.
                        await command.ExecuteNonQueryAsync();
                        insertedCount++;
                    }

                    // Commit makes the whole batch visible at once. An empty input commits nothing
                    // and returns true.
                    transaction.Commit();
                    // insertedCount counts statements executed, which equals the rows added
                    // because each plain INSERT adds exactly one row or throws.
                    Console.WriteLine($"INSERT DEBUG: Inserted {insertedCount} new raw stack data records with auto-assigned RawDataId");
                    return true;
                }
                catch
                {
                    // Any failure, including a duplicate key, undoes the whole batch before the
                    // outer catch logs it and returns false.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting raw measurements: {ex.Message}");
                return false;
            }
        }
    }
}
