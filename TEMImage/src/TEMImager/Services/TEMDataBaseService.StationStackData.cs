/*
 * Stores per-station stacked measurement records in the SQLite StationStackData table, and reads
 * or deletes them by line number. The upsert writes a whole batch inside one transaction using a
 * single prepared command whose parameters are rebound for each row. It turns the four array
 * fields into JSON text and null numbers into DBNull. The read builds a parameterized SELECT,
 * optionally narrowed to one station, and maps each row back by column ordinal, decoding the JSON
 * and passing the timestamp through ParseUtc. Each method opens its own connection from the shared
 * _connectionString, so calls need no set order, and failures become false, a partial list or 0
 * instead of exceptions.
 */
using System.Data.SQLite;
using Newtonsoft.Json;

namespace TEMImager.Services;

public partial class TEMDataBaseService : IDisposable, IAsyncDisposable
{
    // Station Stack Data Methods
    
    public async Task<bool> UpsertStationStackDataAsync(IEnumerable<StationStackData> measurements)
    {
        // Returns true once every record has been written and committed. Returns false when
        // anything throws, including a null sequence; the message is printed and not rethrown, so
        // callers only see the flag. An empty sequence commits an empty transaction and still
        // returns true.
        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync();
                await ApplyBulkPragmasAsync(connection);
                
                // All rows share one transaction, so either the whole batch is committed or none
                // of it is: on the first failing row, the catch below rolls back before
                // rethrowing.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // INSERT OR REPLACE makes this an upsert: in SQLite a row that would break
                        // a PRIMARY KEY or UNIQUE constraint deletes the conflicting row and
                        // inserts the new one, so every column is overwritten rather than merged.
                        // The column list, the VALUES list and the parameters below must stay in
                        // step, so adding a column means changing all three plus the per-row
                        // assignment.
                        const string upsertSql = @"
                        INSERT OR REPLACE INTO StationStackData 
                        (AveragedDataId,LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, LM_VoltageValues, HM_VoltageValues, LM_VoltageValues_STD, HM_VoltageValues_STD, LM_InUseFlags, HM_InUseFlags, ProfileDistance, TotalSurveyDistance, WaterDepth, RxTxDistance, RxTxDistanceBField, RxTxDistanceGPSBased, RxCoilHeight, TxCoilHeight, RxTxSpecsId, AuxGpsLatitude, AuxGpsLongitude, AuxGpsElevation) 
                        VALUES (@AveragedDataId, @LineNumber, @StationId, @UtmX, @UtmY, @UtmZ, @Latitude, @Longitude, @Elevation, @Timestamp, @LM_VoltageValues, @HM_VoltageValues, @LM_VoltageValues_STD, @HM_VoltageValues_STD, @LM_InUseFlags, @HM_InUseFlags, @ProfileDistance, @TotalSurveyDistance, @WaterDepth, @RxTxDistance, @RxTxDistanceBField, @RxTxDistanceGPSBased, @RxCoilHeight, @TxCoilHeight, @RxTxSpecsId, @AuxGpsLatitude, @AuxGpsLongitude, @AuxGpsElevation)";
                        
                        using (var command = new SQLiteCommand(upsertSql, connection, transaction))
                        {
                             // Prepare parameters once for optimized bulk inserts
                             var pAvgId = command.Parameters.Add("@AveragedDataId", System.Data.DbType.Int64);
                             var pLineNumber = command.Parameters.Add("@LineNumber", System.Data.DbType.Int32);
                             var pStationId = command.Parameters.Add("@StationId", System.Data.DbType.String);
                             var pUtmX = command.Parameters.Add("@UtmX", System.Data.DbType.Double);
                             var pUtmY = command.Parameters.Add("@UtmY", System.Data.DbType.Double);
                             var pUtmZ = command.Parameters.Add("@UtmZ", System.Data.DbType.Object); // allow DBNull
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
                             var pRxTxSpecsId = command.Parameters.Add("@RxTxSpecsId", System.Data.DbType.Int64);
                             var pAuxGpsLat = command.Parameters.Add("@AuxGpsLatitude", System.Data.DbType.Double);
                             var pAuxGpsLon = command.Parameters.Add("@AuxGpsLongitude", System.Data.DbType.Double);
                             var pAuxGpsEle = command.Parameters.Add("@AuxGpsElevation", System.Data.DbType.Double);

                             // Prepare compiles the statement once, and the loop then only swaps
                             // parameter Values and re-executes. Each row must therefore set every
                             // parameter, or the previous row's value would be written again.
                             command.Prepare();
                             var processedCount = 0;
                             // A null measurements sequence throws here, which rolls back the
                             // transaction and makes the method return false.
                             foreach (var measurement in measurements)
                             {
                             // Serialize arrays to JSON
                                var lmVoltageJson = JsonConvert.SerializeObject(measurement.LM_VoltageValues);
                                // The main voltage and flag arrays are serialized even when null.
                                // Newtonsoft writes a null array as the text "null", which the
                                // reader maps to Array.Empty, so a null array comes back as an
                                // empty one.
                                var hmVoltageJson = JsonConvert.SerializeObject(measurement.HM_VoltageValues);
                                // The standard-deviation arrays keep null apart from empty: null
                                // is stored as SQL NULL and read back as null, while an empty
                                // array is stored as "[]" and read back as an empty array.
                                var lmStdJson = measurement.LM_VoltageValues_STD != null ? JsonConvert.SerializeObject(measurement.LM_VoltageValues_STD) : null;
                                var hmStdJson = measurement.HM_VoltageValues_STD != null ? JsonConvert.SerializeObject(measurement.HM_VoltageValues_STD) : null;
                                var lmFlagsJson = JsonConvert.SerializeObject(measurement.LM_InUseFlags);
                                var hmFlagsJson = JsonConvert.SerializeObject(measurement.HM_InUseFlags);
                                
                                // The id is bound exactly as the record holds it, not left for the
                                // database to assign.
                                pAvgId.Value = measurement.AveragedDataId; // Preserve original AveragedDataId
                                pLineNumber.Value = measurement.LineNumber;
                                pStationId.Value = measurement.StationId;
                                pUtmX.Value = measurement.UtmX;
                                pUtmY.Value = measurement.UtmY;
                                // Nullable fields use ?? with a cast to object, so a missing value
                                // binds DBNull.Value and is stored as SQL NULL; without the cast
                                // the two sides of ?? would have no common type.
                                pUtmZ.Value = measurement.UtmZ ?? (object)DBNull.Value;
                                pLatitude.Value = measurement.Latitude ?? (object)DBNull.Value;
                                pLongitude.Value = measurement.Longitude ?? (object)DBNull.Value;
                                pElevation.Value = measurement.Elevation ?? (object)DBNull.Value;
                                // Written with a trailing Z and millisecond precision; ParseUtc on
                                // read expects this exact shape. A local-kind timestamp is converted
                                // to UTC first so the stored time matches its UTC label. Sub-millisecond ticks are dropped, so
                                // a round trip can differ by up to 0.999 ms.
                                pTimestamp.Value = (measurement.Timestamp.Kind == DateTimeKind.Local ? measurement.Timestamp.ToUniversalTime() : measurement.Timestamp).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                                pLMVolt.Value = lmVoltageJson;
                                pHMVolt.Value = hmVoltageJson;
                                pLMStd.Value = lmStdJson ?? (object)DBNull.Value;
                                pHMStd.Value = hmStdJson ?? (object)DBNull.Value;
                                pLMFlags.Value = lmFlagsJson;
                                pHMFlags.Value = hmFlagsJson;
                                pProfileDistance.Value = measurement.ProfileDistance;
                                pTotalSurveyDistance.Value = measurement.TotalSurveyDistance;
                                pWaterDepth.Value = measurement.WaterDepth ?? (object)DBNull.Value;
                                pRxTxDistance.Value = measurement.RxTxDistance;
                                pRxTxDistanceB.Value = measurement.RxTxDistanceBField;
                                pRxTxDistanceGPS.Value = measurement.RxTxDistanceGPSBased;
                                pRxCoilHeight.Value = measurement.RxCoilHeight;
                                pTxCoilHeight.Value = measurement.TxCoilHeight;
                                pRxTxSpecsId.Value = measurement.RxTxSpecsId ?? (object)DBNull.Value;
                                pAuxGpsLat.Value = measurement.AuxGpsLatitude ?? (object)DBNull.Value;
                                pAuxGpsLon.Value = measurement.AuxGpsLongitude ?? (object)DBNull.Value;
                                pAuxGpsEle.Value = measurement.AuxGpsElevation ?? (object)DBNull.Value;
                                
                                // Each row runs as its own statement inside the open transaction.
                                // An exception here leaves the earlier rows uncommitted and jumps
                                // to the rollback.
                                await command.ExecuteNonQueryAsync();
                                processedCount++;
                            }
                            
                            // processedCount counts executed statements, one per enumerated item,
                            // not rows actually changed by the replace.
                            transaction.Commit();
                            Console.WriteLine($"UPSERT DEBUG: Processed {processedCount} station stack data records with preserved AveragedDataId");
                            return true;
                        }
                    }
                    catch
                    {
                        // Rolling back before rethrowing discards every row already written in
                        // this call; the outer catch then prints the message and returns false.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            Console.WriteLine($"Error upserting station stack data: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the rows for one line, or for one station on it, in StationId order. On any error
    /// the list holds whatever rows were read before the failure, which may be none.
    /// </summary>
    public async Task<List<StationStackData>> GetStationStackDataAsync(int lineNumber, string? stationId = null)
    {
        var measurements = new List<StationStackData>();
        var sql = @"
            SELECT AveragedDataId, LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, LM_VoltageValues, HM_VoltageValues, LM_VoltageValues_STD, HM_VoltageValues_STD, LM_InUseFlags, HM_InUseFlags, ProfileDistance, TotalSurveyDistance, WaterDepth, RxTxDistance, RxTxDistanceBField, RxTxDistanceGPSBased, RxCoilHeight, TxCoilHeight, RxTxSpecsId, AuxGpsLatitude, AuxGpsLongitude, AuxGpsElevation 
            FROM StationStackData 
            WHERE LineNumber = @LineNumber";
        
        var parameters = new List<SQLiteParameter> { new("@LineNumber", lineNumber) };
        
        // A null or empty stationId adds no filter, so every station on the line is returned; a
        // given value is bound as a parameter, not pasted into the SQL.
        if (!string.IsNullOrEmpty(stationId))
        {
            sql += " AND StationId = @StationId";
            parameters.Add(new SQLiteParameter("@StationId", stationId));
        }
        
        // Ordering compares the stored values, so if the column uses SQLite's default collation, a
        // text id "10" sorts before "9".
        sql += " ORDER BY StationId";
        
        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync();
                
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.Parameters.AddRange(parameters.ToArray());
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Ordinals 0 to 27 follow the SELECT list exactly, so reordering or
                            // inserting a column there means shifting every index here. Columns 9,
                            // 10, 11, 14 and 15 are read with GetString without a null check,
                            // matching the upsert, which always writes text to them.
                            measurements.Add(new StationStackData
                            {
                                AveragedDataId = reader.GetInt64(0),
                                LineNumber = reader.GetInt32(1),
                                StationId = reader.GetString(2),
                                UtmX = reader.GetDouble(3),
                                UtmY = reader.GetDouble(4),
                                UtmZ = reader.IsDBNull(5) ? null : reader.GetDouble(5),
                                Latitude = reader.IsDBNull(6) ? null : reader.GetDouble(6),
                                Longitude = reader.IsDBNull(7) ? null : reader.GetDouble(7),
                                Elevation = reader.IsDBNull(8) ? null : reader.GetDouble(8),
                                Timestamp = ParseUtc(reader.GetString(9)),
                                LM_VoltageValues = JsonConvert.DeserializeObject<double[]>(reader.GetString(10)) ?? Array.Empty<double>(),
                                HM_VoltageValues = JsonConvert.DeserializeObject<double[]>(reader.GetString(11)) ?? Array.Empty<double>(),
                                LM_VoltageValues_STD = reader.IsDBNull(12) ? null : JsonConvert.DeserializeObject<double[]>(reader.GetString(12)),
                                HM_VoltageValues_STD = reader.IsDBNull(13) ? null : JsonConvert.DeserializeObject<double[]>(reader.GetString(13)),
                                LM_InUseFlags = JsonConvert.DeserializeObject<int[]>(reader.GetString(14)) ?? Array.Empty<int>(),
                                HM_InUseFlags = JsonConvert.DeserializeObject<int[]>(reader.GetString(15)) ?? Array.Empty<int>(),
                                ProfileDistance = reader.GetDouble(16),
                                TotalSurveyDistance = reader.GetDouble(17),
                                WaterDepth = reader.IsDBNull(18) ? null : reader.GetDouble(18),
                                RxTxDistance = reader.GetDouble(19),
                                RxTxDistanceBField = reader.GetDouble(20),
                                RxTxDistanceGPSBased = reader.GetDouble(21),
                                RxCoilHeight = reader.GetDouble(22),
                                TxCoilHeight = reader.GetDouble(23),
                                RxTxSpecsId = reader.IsDBNull(24) ? null : reader.GetInt64(24),
                                AuxGpsLatitude = reader.IsDBNull(25) ? null : reader.GetDouble(25),
                                AuxGpsLongitude = reader.IsDBNull(26) ? null : reader.GetDouble(26),
                                AuxGpsElevation = reader.IsDBNull(27) ? null : reader.GetDouble(27)
                            });
                        }
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // The SQL and parameters are passed as built, including the optional station filter.
            // Execution then falls through to return the partial or empty list.
            OnSqlError(sql, parameters, ex);
        }
        
        return measurements;
    }

    /// <summary>
    /// Deletes all rows for the line in one statement and returns the number removed. It also
    /// returns 0 when the delete fails, so a caller cannot tell a failure from a line with no rows.
    /// </summary>
    public async Task<int> DeleteStationStackDataAsync(int lineNumber)
    {
        try
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync();
                
                using (var command = new SQLiteCommand("DELETE FROM StationStackData WHERE LineNumber = @LineNumber", connection))
                {
                    command.Parameters.AddWithValue("@LineNumber", lineNumber);
                    return await command.ExecuteNonQueryAsync();
                }
            }
        }
        catch (System.Exception ex)
        {
            // The statement text and a fresh parameter are rebuilt here because the command and
            // its parameter are out of scope inside the catch.
            OnSqlError("DELETE FROM StationStackData WHERE LineNumber = @LineNumber", new[] { new SQLiteParameter("@LineNumber", lineNumber) }, ex);
            return 0;
        }
    }
}
