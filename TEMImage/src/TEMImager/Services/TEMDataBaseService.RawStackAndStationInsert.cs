/*
 * Reads, deletes and bulk-inserts survey measurement rows in a SQLite database as part of one
 * partial service class. The read method builds a SELECT for one line number, can narrow it by
 * station and channel, and maps each row into a RawStackData object, decoding the array columns
 * stored as JSON text. The delete method removes every RawStackData row for a line. The insert
 * method writes a batch of StationStackData records inside one transaction, using one prepared
 * command whose parameters are reused for every row. Each method opens its own connection from
 * _connectionString, so callers need no connection setup or particular call order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TEMImager.Services
{
    public partial class TEMDataBaseService : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Returns the rows whose LineNumber equals lineNumber, ordered by StationId and then
        /// Channel; a null or empty stationId or channel leaves that filter off. On any failure the
        /// error goes to OnSqlError and the rows read before the failure are still returned, so a
        /// partial or empty list does not by itself prove the line has no data.
        /// </summary>
        public async Task<List<RawStackData>> GetRawStackDataAsync(int lineNumber, string stationId = null, string channel = null)
        {
            // Created before the try so that it can be returned from both the success path and the
            // catch path.
            var measurements = new List<RawStackData>();
            string sql = @"
            SELECT RawDataId, LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, Channel, Current, Voltage_out, Voltage_in, TxTemp, speed, GateIndex, VoltageValues, VoltageValuesSTD, InUseFlag, WaterDepth, RxTxDistance, RxTxDistanceBField, RxTxDistanceGPSBased, RxCoilHeight, TxCoilHeight, RxTxSpecsId, ProfileDistance, TotalSurveyDistance, AuxGpsLatitude, AuxGpsLongitude, AuxGpsElevation 
            FROM RawStackData 
            WHERE LineNumber = @LineNumber";

            // Kept as a list beside the SQL text so that the same parameters can be handed to
            // OnSqlError for reporting.
            var parameters = new List<SQLiteParameter>
            {
                new SQLiteParameter("@LineNumber", lineNumber)
            };

            // Add optional station ID filter
            if (!string.IsNullOrEmpty(stationId))
            {
                // Because IsNullOrEmpty guards this clause, an empty-string station ID can never
                // be used as a filter value; it means "all stations".
                sql += " AND StationId = @StationId";
                parameters.Add(new SQLiteParameter("@StationId", stationId));
            }

            // Add optional channel filter
            if (!string.IsNullOrEmpty(channel))
            {
                // The ORDER BY that follows must stay after every optional AND clause, because SQL
                // accepts it only once the WHERE clause is complete.
                sql += " AND Channel = @Channel";
                parameters.Add(new SQLiteParameter("@Channel", channel));
            }

            // Add ordering
            sql += " ORDER BY StationId, Channel";

            try
            {
                // The connection, command and reader are declared with `using var`, so all three
                // are disposed in reverse order when the method returns, including after the catch
                // has run.
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                using var command = new SQLiteCommand(sql, connection);
                command.Parameters.AddRange(parameters.ToArray());

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The ordinals passed to the getters must match the column order in the SELECT
                    // list, so adding or moving a column means renumbering every later getter. A
                    // NULL in UtmZ, Voltage_out, Voltage_in, TxTemp or speed becomes 0, but a NULL
                    // in the GPS, elevation, water depth and aux GPS fields stays null. JSON array
                    // columns holding the text null become empty arrays, but a NULL
                    // VoltageValuesSTD stays null. TxTemp and speed are read as double and then
                    // narrowed to float.
                    measurements.Add(new RawStackData
                    {
                        RawDataId = reader.GetInt64(0),
                        LineNumber = reader.GetInt32(1),
                        StationId = reader.GetString(2),
                        UtmX = reader.GetDouble(3),
                        UtmY = reader.GetDouble(4),
                        UtmZ = reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
                        Latitude = reader.IsDBNull(6) ? null : reader.GetDouble(6),
                        Longitude = reader.IsDBNull(7) ? null : reader.GetDouble(7),
                        Elevation = reader.IsDBNull(8) ? null : reader.GetDouble(8),
                        Timestamp = ParseUtc(reader.GetString(9)),
                        Channel = reader.GetString(10),
                        Current = reader.GetDouble(11),
                        Voltage_out = reader.IsDBNull(12) ? 0 : reader.GetDouble(12),
                        Voltage_in = reader.IsDBNull(13) ? 0 : reader.GetDouble(13),
                        TxTemp = (float)(reader.IsDBNull(14) ? 0 : reader.GetDouble(14)),
                        speed = (float)(reader.IsDBNull(15) ? 0 : reader.GetDouble(15)),
                        GateIndex = JsonConvert.DeserializeObject<int[]>(reader.GetString(16)) ?? Array.Empty<int>(),
                        VoltageValues = JsonConvert.DeserializeObject<double[]>(reader.GetString(17)) ?? Array.Empty<double>(),
                        VoltageValuesSTD = reader.IsDBNull(18) ? null : JsonConvert.DeserializeObject<double[]>(reader.GetString(18)),
                        InUseFlag = JsonConvert.DeserializeObject<int[]>(reader.GetString(19)) ?? Array.Empty<int>(),
                        WaterDepth = reader.IsDBNull(20) ? null : reader.GetDouble(20),
                        RxTxDistance = reader.GetDouble(21),
                        RxTxDistanceBField = reader.GetDouble(22),
                        RxTxDistanceGPSBased = reader.GetDouble(23),
                        RxCoilHeight = reader.GetDouble(24),
                        TxCoilHeight = reader.GetDouble(25),
                        RxTxSpecsId = reader.IsDBNull(26) ? (long?)null : reader.GetInt64(26),
                        ProfileDistance = reader.GetDouble(27),
                        TotalSurveyDistance = reader.GetDouble(28),
                        AuxGpsLatitude = reader.IsDBNull(29) ? null : reader.GetDouble(29),
                        AuxGpsLongitude = reader.IsDBNull(30) ? null : reader.GetDouble(30),
                        AuxGpsElevation = reader.IsDBNull(31) ? null : reader.GetDouble(31)
                    });
                }
            }
            catch (Exception ex)
            {
                // No exception reaches the caller; the list holds only what was read before the
                // failure.
                OnSqlError(sql, parameters, ex);
            }

            return measurements;
        }

        /// <summary>
        /// Returns the number of deleted rows. It also returns 0 when an error occurs, so a caller
        /// cannot tell "no rows for this line" apart from a failed delete.
        /// </summary>
        public async Task<int> DeleteRawStackDataAsync(int lineNumber)
        {
            string sql = "DELETE FROM RawStackData WHERE LineNumber = @LineNumber";
            // This array is used only when calling OnSqlError; the command gets its own copy of
            // the value through AddWithValue below.
            var parameters = new SQLiteParameter[] { new SQLiteParameter("@LineNumber", lineNumber) };
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                using var command = new SQLiteCommand(sql, connection);
                command.Parameters.AddWithValue("@LineNumber", lineNumber);
                return await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                OnSqlError(sql, parameters, ex);
                return 0;
            }
        }

        /// <summary>
        /// Inserts every measurement in one transaction and returns true only after the commit. Any
        /// failure during the batch rolls back the whole batch, logs the message to the console and
        /// returns false, so the table never keeps a partial batch from this call.
        /// </summary>
        public async Task<bool> InsertStationStackDataAsync(IEnumerable<StationStackData> measurements)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                await ApplyBulkPragmasAsync(connection);
                // Every insert below shares this transaction, so all rows are committed together
                // or none are.
                using var transaction = connection.BeginTransaction();
                try
                {
                    using var command = new SQLiteCommand(@"
                        INSERT INTO StationStackData 
                        (LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, LM_VoltageValues, HM_VoltageValues, LM_VoltageValues_STD, HM_VoltageValues_STD, LM_InUseFlags, HM_InUseFlags, ProfileDistance, TotalSurveyDistance, WaterDepth, RxTxDistance, RxTxDistanceBField, RxTxDistanceGPSBased, RxCoilHeight, TxCoilHeight, RxTxSpecsId, AuxGpsLatitude, AuxGpsLongitude, AuxGpsElevation) 
                        VALUES (@LineNumber, @StationId, @UtmX, @UtmY, @UtmZ, @Latitude, @Longitude, @Elevation, @Timestamp, @LM_VoltageValues, @HM_VoltageValues, @LM_VoltageValues_STD, @HM_VoltageValues_STD, @LM_InUseFlags, @HM_InUseFlags, @ProfileDistance, @TotalSurveyDistance, @WaterDepth, @RxTxDistance, @RxTxDistanceBField, @RxTxDistanceGPSBased, @RxCoilHeight, @TxCoilHeight, @RxTxSpecsId, @AuxGpsLatitude, @AuxGpsLongitude, @AuxGpsElevation)", connection, transaction);

                    // Create parameters once outside the loop
                    var pLineNumber = command.Parameters.Add("@LineNumber", System.Data.DbType.Int32);
                    var pStationId = command.Parameters.Add("@StationId", System.Data.DbType.String);
                    var pUtmX = command.Parameters.Add("@UtmX", System.Data.DbType.Double);
                    var pUtmY = command.Parameters.Add("@UtmY", System.Data.DbType.Double);
                    // Columns that can be missing are declared as Object so that they can carry
                    // either a boxed double or DBNull.Value.
                    var pUtmZ = command.Parameters.Add("@UtmZ", System.Data.DbType.Object);
                    var pLatitude = command.Parameters.Add("@Latitude", System.Data.DbType.Object);
                    var pLongitude = command.Parameters.Add("@Longitude", System.Data.DbType.Object);
                    var pElevation = command.Parameters.Add("@Elevation", System.Data.DbType.Object);
                    var pTimestamp = command.Parameters.Add("@Timestamp", System.Data.DbType.String);
                    var pLMVolt = command.Parameters.Add("@LM_VoltageValues", System.Data.DbType.String);
                    var pHMVolt = command.Parameters.Add("@HM_VoltageValues", System.Data.DbType.String);
                    var pLMStd = command.Parameters.Add("@LM_VoltageValues_STD", System.Data.DbType.Object);
                    var pHMStd = command.Parameters.Add("@HM_VoltageValues_STD", System.Data.DbType.Object);
                    var pLMFlags = command.Parameters.Add("@LM_InUseFlags", System.Data.DbType.String);
                    var pHMFlags = command.Parameters.Add("@HM_InUseFlags", System.Data.DbType.String);
                    var pProfileDistance = command.Parameters.Add("@ProfileDistance", System.Data.DbType.Double);
                    var pTotalSurveyDistance = command.Parameters.Add("@TotalSurveyDistance", System.Data.DbType.Double);
                    var pWaterDepth = command.Parameters.Add("@WaterDepth", System.Data.DbType.Object);
                    var pRxTxDistance = command.Parameters.Add("@RxTxDistance", System.Data.DbType.Double);
                    var pRxTxDistanceB = command.Parameters.Add("@RxTxDistanceBField", System.Data.DbType.Double);
                    var pRxTxDistanceGPS = command.Parameters.Add("@RxTxDistanceGPSBased", System.Data.DbType.Double);
                    var pRxCoilHeight = command.Parameters.Add("@RxCoilHeight", System.Data.DbType.Double);
                    var pTxCoilHeight = command.Parameters.Add("@TxCoilHeight", System.Data.DbType.Double);
                    // This parameter and the three aux GPS parameters are given DBNull.Value
                    // inside the loop whenever the source value is null.
                    var pRxTxSpecsId = command.Parameters.Add("@RxTxSpecsId", System.Data.DbType.Int64);
                    var pAuxGpsLat = command.Parameters.Add("@AuxGpsLatitude", System.Data.DbType.Double);
                    var pAuxGpsLon = command.Parameters.Add("@AuxGpsLongitude", System.Data.DbType.Double);
                    var pAuxGpsEle = command.Parameters.Add("@AuxGpsElevation", System.Data.DbType.Double);

                    // Compile SQL query once for all iterations
                    command.Prepare();

                    int insertedCount = 0;
                    // The sequence is enumerated once. An empty sequence commits an empty
                    // transaction and still returns true.
                    foreach (var measurement in measurements)
                    {
                        // Serialize arrays to JSON for SQLite storage
                        string lmVoltageJson = JsonConvert.SerializeObject(measurement.LM_VoltageValues);
                        string hmVoltageJson = JsonConvert.SerializeObject(measurement.HM_VoltageValues);
                        // A null STD array is stored as SQL NULL. The voltage and flag arrays are
                        // serialized without a null check, so a null array there is stored as the
                        // JSON text null instead.
                        string lmStdJson = measurement.LM_VoltageValues_STD != null ? JsonConvert.SerializeObject(measurement.LM_VoltageValues_STD) : null;
                        string hmStdJson = measurement.HM_VoltageValues_STD != null ? JsonConvert.SerializeObject(measurement.HM_VoltageValues_STD) : null;
                        string lmFlagsJson = JsonConvert.SerializeObject(measurement.LM_InUseFlags);
                        string hmFlagsJson = JsonConvert.SerializeObject(measurement.HM_InUseFlags);

                        // Update parameter values by Value property
                        pLineNumber.Value = measurement.LineNumber;
                        pStationId.Value = measurement.StationId;
                        pUtmX.Value = measurement.UtmX;
                        pUtmY.Value = measurement.UtmY;
                        // The (object) cast is needed because both branches of the conditional
                        // must have the same type, and DBNull and double? share no other type.
                        pUtmZ.Value = measurement.UtmZ.HasValue ? (object)measurement.UtmZ : DBNull.Value;
                        pLatitude.Value = measurement.Latitude.HasValue ? (object)measurement.Latitude : DBNull.Value;
                        pLongitude.Value = measurement.Longitude.HasValue ? (object)measurement.Longitude : DBNull.Value;
                        pElevation.Value = measurement.Elevation.HasValue ? (object)measurement.Elevation : DBNull.Value;
                        // The value is written in a fixed invariant-culture format with
                        // millisecond precision. Because Z is not a format specifier, the literal
                        // Z is appended without converting the time, so the stored text is only
                        // UTC if measurement.Timestamp already holds UTC.
                        pTimestamp.Value = measurement.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                        pLMVolt.Value = lmVoltageJson;
                        pHMVolt.Value = hmVoltageJson;
                        // Null JSON strings are turned into DBNull.Value, because a null parameter
                        // value is not the same as SQL NULL.
                        pLMStd.Value = (object)lmStdJson ?? DBNull.Value;
                        pHMStd.Value = (object)hmStdJson ?? DBNull.Value;
                        pLMFlags.Value = lmFlagsJson;
                        pHMFlags.Value = hmFlagsJson;
                        pProfileDistance.Value = measurement.ProfileDistance;
                        pTotalSurveyDistance.Value = measurement.TotalSurveyDistance;
                        pWaterDepth.Value = measurement.WaterDepth.HasValue ? (object)measurement.WaterDepth : DBNull.Value;
                        pRxTxDistance.Value = measurement.RxTxDistance;
                        pRxTxDistanceB.Value = measurement.RxTxDistanceBField;
                        pRxTxDistanceGPS.Value = measurement.RxTxDistanceGPSBased;
                        pRxCoilHeight.Value = measurement.RxCoilHeight;
                        pTxCoilHeight.Value = measurement.TxCoilHeight;
                        pRxTxSpecsId.Value = measurement.RxTxSpecsId.HasValue ? (object)measurement.RxTxSpecsId : DBNull.Value;
                        pAuxGpsLat.Value = measurement.AuxGpsLatitude.HasValue ? (object)measurement.AuxGpsLatitude : DBNull.Value;
                        pAuxGpsLon.Value = measurement.AuxGpsLongitude.HasValue ? (object)measurement.AuxGpsLongitude : DBNull.Value;
                        pAuxGpsEle.Value = measurement.AuxGpsElevation.HasValue ? (object)measurement.AuxGpsElevation : DBNull.Value;

                        // Execute compiled query
                        await command.ExecuteNonQueryAsync();
                        insertedCount++;
                    }

                    transaction.Commit();
                    // insertedCount equals the number of rows executed, because any failed row
                    // throws before the increment.
                    Console.WriteLine($"INSERT DEBUG: Inserted {insertedCount} new station stack data records with auto-assigned AveragedDataId");
                    return true;
                }
                catch
                {
                    // The rollback undoes every row already executed in this batch, and the
                    // rethrow passes the exception to the outer catch so that it is logged there.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is printed, and the caller receives just false, so
                // the exception type and stack trace are lost.
                Console.WriteLine("Error inserting downsampled measurements: " + ex.Message);
                return false;
            }
        }
    }
}
