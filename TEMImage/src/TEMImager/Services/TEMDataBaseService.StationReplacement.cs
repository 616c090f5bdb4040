/*
 * Rewrites the StationStackData rows stored in a SQLite database: one method applies a
 * caller-built change set inside a single transaction, and the other empties the table. The
 * change-set method runs three phases in a fixed order: it deletes by AveragedDataId, writes rows
 * that carry their own AveragedDataId with INSERT OR REPLACE, then does plain inserts that let the
 * database assign keys. It commits only if all three succeed. Both methods open their own
 * connection from the shared _connectionString, so nothing is held between calls. Failures are
 * caught, written to the console, and returned as false or 0 instead of an exception.
 */
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Data;
using System.Data.SQLite;
using MaxRev.Gdal.Core;
using NetTopologySuite.IO;
using OSGeo.GDAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TEMImager.Services
{
    public partial class TEMDataBaseService : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Applies one change set atomically and returns true on commit, false on any failure. Each
        /// of the three sequences may be null and is then treated as empty, so passing nothing
        /// commits an empty transaction and returns true. lineNumber is used only in the error
        /// message; each written row takes its LineNumber from its own object, so nothing here
        /// limits the rows to that line.
        /// </summary>
        public async Task<bool> ReplaceStationsForLinePreserveIdsAsync(
            int lineNumber,
            IEnumerable<StationStackData> upsertsWithIds,
            IEnumerable<StationStackData> insertsNoId,               // typically empty
            IEnumerable<long> deleteAveragedIds)                     // IDs of averaged rows we want to remove now
        {
            // This outer handler catches failures from opening the connection as well as those
            // rethrown after rollback, so callers receive false rather than an exception from this
            // method.
            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    // Called after the connection is open and before the transaction begins, on
                    // the same connection that all three phases use.
                    await ApplyBulkPragmasAsync(connection);
                    // One transaction spans the delete, upsert and insert phases, so a failure in
                    // a later phase also undoes the earlier ones.
                    using (var tx = connection.BeginTransaction())
                    {
                        try
                        {
                            // 1) DELETE averaged rows explicitly by AveragedDataId (no pattern guessing)
                            var idsToDelete = deleteAveragedIds?.Distinct().ToList() ?? new List<long>();
                            // Distinct collapses repeated IDs before binding. For example, [5, 5,
                            // 9] becomes two parameters, @p0 and @p1, giving DELETE ... IN
                            // (@p0,@p1). When the list is empty the statement is not run at all.
                            if (idsToDelete.Count > 0)
                            {
                                var names = new List<string>();
                                var delCmd = new SQLiteCommand { Connection = connection, Transaction = tx };
                                for (int i = 0; i < idsToDelete.Count; i++)
                                {
                                    // Each ID is bound as its own named parameter rather than
                                    // spliced into the SQL text; only the generated names @p0,
                                    // @p1, ... enter the string.
                                    var p = "@p" + i;
                                    names.Add(p);
                                    delCmd.Parameters.AddWithValue(p, idsToDelete[i]);
                                }
                                delCmd.CommandText =
                                    "DELETE FROM StationStackData WHERE AveragedDataId IN (" + string.Join(",", names) + ")";
                                await delCmd.ExecuteNonQueryAsync();
                            }

                            // 2) UPSERT rows that already have IDs (preserve AveragedDataId)
                            var mustUpsert = (upsertsWithIds ?? Enumerable.Empty<StationStackData>()).ToList();
                            // Upserts run after the deletes, so an ID present in both
                            // deleteAveragedIds and upsertsWithIds ends up stored. For example, ID
                            // 7 is removed in the delete phase and written again here. A null or
                            // empty list skips this phase.
                            if (mustUpsert.Count > 0)
                            {
                                // INSERT OR REPLACE writes the caller's AveragedDataId explicitly.
                                // When the new row conflicts with an existing row on a unique or
                                // primary-key constraint, SQLite removes the existing row and
                                // inserts this one. Matching rows are therefore overwritten in
                                // full rather than merged, and any table column not in this list
                                // would be reset to its default.
                                using var upsertCmd = new SQLiteCommand(@"
                        INSERT OR REPLACE INTO StationStackData 
                        (AveragedDataId,LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, LM_VoltageValues, HM_VoltageValues, LM_VoltageValues_STD, HM_VoltageValues_STD, LM_InUseFlags, HM_InUseFlags, ProfileDistance, TotalSurveyDistance, WaterDepth, RxTxDistance, RxTxDistanceBField, RxTxDistanceGPSBased, RxCoilHeight, TxCoilHeight, RxTxSpecsId, AuxGpsLatitude, AuxGpsLongitude, AuxGpsElevation) 
                        VALUES (@AveragedDataId, @LineNumber, @StationId, @UtmX, @UtmY, @UtmZ, @Latitude, @Longitude, @Elevation, @Timestamp, @LM_VoltageValues, @HM_VoltageValues, @LM_VoltageValues_STD, @HM_VoltageValues_STD, @LM_InUseFlags, @HM_InUseFlags, @ProfileDistance, @TotalSurveyDistance, @WaterDepth, @RxTxDistance, @RxTxDistanceBField, @RxTxDistanceGPSBased, @RxCoilHeight, @TxCoilHeight, @RxTxSpecsId, @AuxGpsLatitude, @AuxGpsLongitude, @AuxGpsElevation)
                        ", connection, tx);

                                // bind once, reuse with Prepare()
                                
                                var pAvgId = upsertCmd.Parameters.Add("@AveragedDataId", System.Data.DbType.Int64);
                                
                                // Each parameter name has to match a @ placeholder in the VALUES
                                // list above. The DbType given here is only a declaration:
                                // RxTxSpecsId and the AuxGps parameters are numeric, yet they
                                // still receive DBNull at bind time when their property is absent.
                                var pLine = upsertCmd.Parameters.Add("@LineNumber", System.Data.DbType.Int32);
                                var pSta = upsertCmd.Parameters.Add("@StationId", System.Data.DbType.String);
                                var pX = upsertCmd.Parameters.Add("@UtmX", System.Data.DbType.Double);
                                var pY = upsertCmd.Parameters.Add("@UtmY", System.Data.DbType.Double);
                                var pZ = upsertCmd.Parameters.Add("@UtmZ", System.Data.DbType.Object);         // could be null
                                var pLat = upsertCmd.Parameters.Add("@Latitude", System.Data.DbType.Object);         // could be null
                                var pLon = upsertCmd.Parameters.Add("@Longitude", System.Data.DbType.Object);         // could be null
                                var pEl = upsertCmd.Parameters.Add("@Elevation", System.Data.DbType.Object);         // could be null
                                var pTs = upsertCmd.Parameters.Add("@Timestamp", System.Data.DbType.String);
                                var pLMV = upsertCmd.Parameters.Add("@LM_VoltageValues", System.Data.DbType.String);     // JSON
                                var pHMV = upsertCmd.Parameters.Add("@HM_VoltageValues", System.Data.DbType.String);
                                var pLMS = upsertCmd.Parameters.Add("@LM_VoltageValues_STD", System.Data.DbType.Object);     // could be null
                                var pHMS = upsertCmd.Parameters.Add("@HM_VoltageValues_STD", System.Data.DbType.Object);
                                var pLMF = upsertCmd.Parameters.Add("@LM_InUseFlags", System.Data.DbType.String);
                                var pHMF = upsertCmd.Parameters.Add("@HM_InUseFlags", System.Data.DbType.String);
                                var pPD = upsertCmd.Parameters.Add("@ProfileDistance", System.Data.DbType.Double);  
                                var pTSD = upsertCmd.Parameters.Add("@TotalSurveyDistance", System.Data.DbType.Double);
                                var pWD = upsertCmd.Parameters.Add("@WaterDepth", System.Data.DbType.Object); 
                                var pRxTx = upsertCmd.Parameters.Add("@RxTxDistance", System.Data.DbType.Double); 
                                var pRxTxB = upsertCmd.Parameters.Add("@RxTxDistanceBField", System.Data.DbType.Double);
                                var pRxTxGPS = upsertCmd.Parameters.Add("@RxTxDistanceGPSBased", System.Data.DbType.Double);
                                var pRxH = upsertCmd.Parameters.Add("@RxCoilHeight", System.Data.DbType.Double);
                                var pTxH = upsertCmd.Parameters.Add("@TxCoilHeight", System.Data.DbType.Double);
                                var pRxTxSpecsId = upsertCmd.Parameters.Add("@RxTxSpecsId", System.Data.DbType.Int64);
                                var pAuxGpsLat = upsertCmd.Parameters.Add("@AuxGpsLatitude", System.Data.DbType.Double);
                                var pAuxGpsLon = upsertCmd.Parameters.Add("@AuxGpsLongitude", System.Data.DbType.Double);
                                var pAuxGpsEle = upsertCmd.Parameters.Add("@AuxGpsElevation", System.Data.DbType.Double);

                                // Prepare compiles the statement once, and the loop below only
                                // swaps parameter Values. The SQL text and the parameter set must
                                // therefore stay as they are after this call.
                                upsertCmd.Prepare();

                                // Rows execute one at a time in list order. If AveragedDataId is
                                // the conflicting key and two rows share it, the later row
                                // replaces the earlier one.
                                foreach (var s in mustUpsert)
                                {
                                    pAvgId.Value = s.AveragedDataId;

                                    pLine.Value = s.LineNumber;
                                    pSta.Value = s.StationId;
                                    pX.Value = s.UtmX;
                                    pY.Value = s.UtmY;
                                    // Casting to object? boxes an empty Nullable as null, and ??
                                    // then swaps it for DBNull.Value, which ADO.NET binds as SQL
                                    // NULL; a present value is bound as the boxed number.
                                    pZ.Value = (object?)s.UtmZ ?? DBNull.Value;
                                    pLat.Value = (object?)s.Latitude ?? DBNull.Value;
                                    pLon.Value = (object?)s.Longitude ?? DBNull.Value;
                                    pEl.Value = (object?)s.Elevation ?? DBNull.Value;
                                    // The invariant culture keeps digits and separators fixed
                                    // whatever the machine locale. T and Z are written as literal
                                    // characters and fff keeps milliseconds, so every stored
                                    // timestamp has the same fixed-width text shape.
                                    pTs.Value = s.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

                                    // Voltage arrays and in-use flags are stored as JSON text.
                                    // JsonConvert.SerializeObject turns a null object into the
                                    // text null, so these four columns receive the string null
                                    // rather than SQL NULL when the property is null.
                                    pLMV.Value = JsonConvert.SerializeObject(s.LM_VoltageValues);
                                    pHMV.Value = JsonConvert.SerializeObject(s.HM_VoltageValues);
                                    // The two STD columns are handled differently: a null property
                                    // is stored as SQL NULL, and only a present value is
                                    // serialized.
                                    pLMS.Value = s.LM_VoltageValues_STD != null ? JsonConvert.SerializeObject(s.LM_VoltageValues_STD) : DBNull.Value;
                                    pHMS.Value = s.HM_VoltageValues_STD != null ? JsonConvert.SerializeObject(s.HM_VoltageValues_STD) : DBNull.Value;
                                    pLMF.Value = JsonConvert.SerializeObject(s.LM_InUseFlags);
                                    pHMF.Value = JsonConvert.SerializeObject(s.HM_InUseFlags);
                                    pPD.Value = s.ProfileDistance; 
                                    pTSD.Value = s.TotalSurveyDistance;
                                    pWD.Value = (object?)s.WaterDepth ?? DBNull.Value;
                                    pRxTx.Value = s.RxTxDistance; 
                                    pRxTxB.Value = s.RxTxDistanceBField; 
                                    pRxTxGPS.Value = s.RxTxDistanceGPSBased;
                                    pRxH.Value = s.RxCoilHeight; 
                                    pTxH.Value = s.TxCoilHeight;
                                    // RxTxSpecsId and the three AuxGps fields go through the same
                                    // null-to-DBNull mapping as the coordinates, so absent values
                                    // are stored as SQL NULL.
                                    pRxTxSpecsId.Value = (object?)s.RxTxSpecsId ?? DBNull.Value;
                                    pAuxGpsLat.Value = (object?)s.AuxGpsLatitude ?? DBNull.Value;
                                    pAuxGpsLon.Value = (object?)s.AuxGpsLongitude ?? DBNull.Value;
                                    pAuxGpsEle.Value = (object?)s.AuxGpsElevation ?? DBNull.Value;

                                    // Each execution writes one row inside the open transaction;
                                    // nothing becomes visible to other connections until the
                                    // commit.
                                    await upsertCmd.ExecuteNonQueryAsync();
                                }
                            }

                            // 3) INSERT new rows (no IDs) so DB assigns them
                            var newOnes = (insertsNoId ?? Enumerable.Empty<StationStackData>()).ToList();
                            // Uses the same null-or-empty guard as the upsert phase. This phase
                            // runs last, so any keys the database assigns here are chosen against
                            // the table as it stands after the deletes and replacements.
                            if (newOnes.Count > 0)
                            {
                                // Uses the upsert's column list minus AveragedDataId, with a plain
                                // INSERT. The database picks the key, and a conflict on any unique
                                // constraint raises an error that aborts the whole transaction.
                                using var insertCmd = new SQLiteCommand(@"
                        INSERT INTO StationStackData 
                        (LineNumber, StationId, UtmX, UtmY, UtmZ, Latitude, Longitude, Elevation, Timestamp, LM_VoltageValues, HM_VoltageValues, LM_VoltageValues_STD, HM_VoltageValues_STD, LM_InUseFlags, HM_InUseFlags, ProfileDistance, TotalSurveyDistance, WaterDepth, RxTxDistance, RxTxDistanceBField, RxTxDistanceGPSBased, RxCoilHeight, TxCoilHeight, RxTxSpecsId, AuxGpsLatitude, AuxGpsLongitude, AuxGpsElevation) 
                        VALUES (@LineNumber, @StationId, @UtmX, @UtmY, @UtmZ, @Latitude, @Longitude, @Elevation, @Timestamp, @LM_VoltageValues, @HM_VoltageValues, @LM_VoltageValues_STD, @HM_VoltageValues_STD, @LM_InUseFlags, @HM_InUseFlags, @ProfileDistance, @TotalSurveyDistance, @WaterDepth, @RxTxDistance, @RxTxDistanceBField, @RxTxDistanceGPSBased, @RxCoilHeight, @TxCoilHeight, @RxTxSpecsId, @AuxGpsLatitude, @AuxGpsLongitude, @AuxGpsElevation)
                        ", connection, tx);

                                // This parameter set mirrors the upsert one without
                                // @AveragedDataId. A change to the column list has to be made in
                                // both commands to keep the two paths writing identical rows.
                                var pLine = insertCmd.Parameters.Add("@LineNumber", System.Data.DbType.Int32);
                                var pSta = insertCmd.Parameters.Add("@StationId", System.Data.DbType.String);
                                var pX = insertCmd.Parameters.Add("@UtmX", System.Data.DbType.Double);
                                var pY = insertCmd.Parameters.Add("@UtmY", System.Data.DbType.Double);
                                var pZ = insertCmd.Parameters.Add("@UtmZ", System.Data.DbType.Object);
                                var pLat = insertCmd.Parameters.Add("@Latitude", System.Data.DbType.Object);
                                var pLon = insertCmd.Parameters.Add("@Longitude", System.Data.DbType.Object);
                                var pEl = insertCmd.Parameters.Add("@Elevation", System.Data.DbType.Object);
                                var pTs = insertCmd.Parameters.Add("@Timestamp", System.Data.DbType.String);
                                var pLMV = insertCmd.Parameters.Add("@LM_VoltageValues", System.Data.DbType.String);
                                var pHMV = insertCmd.Parameters.Add("@HM_VoltageValues", System.Data.DbType.String);
                                var pLMS = insertCmd.Parameters.Add("@LM_VoltageValues_STD", System.Data.DbType.Object);
                                var pHMS = insertCmd.Parameters.Add("@HM_VoltageValues_STD", System.Data.DbType.Object);
                                var pLMF = insertCmd.Parameters.Add("@LM_InUseFlags", System.Data.DbType.String);
                                var pHMF = insertCmd.Parameters.Add("@HM_InUseFlags", System.Data.DbType.String);
                                var pPD = insertCmd.Parameters.Add("@ProfileDistance", System.Data.DbType.Double);
                                var pTSD = insertCmd.Parameters.Add("@TotalSurveyDistance", System.Data.DbType.Double);
                                var pWD = insertCmd.Parameters.Add("@WaterDepth", System.Data.DbType.Object);
                                var pRxTx = insertCmd.Parameters.Add("@RxTxDistance", System.Data.DbType.Double);
                                var pRxTxB = insertCmd.Parameters.Add("@RxTxDistanceBField", System.Data.DbType.Double);
                                var pRxTxGPS = insertCmd.Parameters.Add("@RxTxDistanceGPSBased", System.Data.DbType.Double);
                                var pRxH = insertCmd.Parameters.Add("@RxCoilHeight", System.Data.DbType.Double);
                                var pTxH = insertCmd.Parameters.Add("@TxCoilHeight", System.Data.DbType.Double);
                                var pRxTxSpecsId = insertCmd.Parameters.Add("@RxTxSpecsId", System.Data.DbType.Int64);
                                var pAuxGpsLat = insertCmd.Parameters.Add("@AuxGpsLatitude", System.Data.DbType.Double);
                                var pAuxGpsLon = insertCmd.Parameters.Add("@AuxGpsLongitude", System.Data.DbType.Double);
                                var pAuxGpsEle = insertCmd.Parameters.Add("@AuxGpsElevation", System.Data.DbType.Double);

                                // Prepared once and reused for every new row, like the upsert
                                // command.
                                insertCmd.Prepare();

                                // The assigned keys are not read back, so a caller needs to reload
                                // rows to learn the IDs given to these inserts.
                                foreach (var s in newOnes)
                                {
                                    pLine.Value = s.LineNumber;
                                    pSta.Value = s.StationId;
                                    pX.Value = s.UtmX;
                                    pY.Value = s.UtmY;
                                    pZ.Value = (object?)s.UtmZ ?? DBNull.Value;
                                    pLat.Value = (object?)s.Latitude ?? DBNull.Value;
                                    pLon.Value = (object?)s.Longitude ?? DBNull.Value;
                                    pEl.Value = (object?)s.Elevation ?? DBNull.Value;
                                    // Same timestamp text format as the upsert path, so rows from
                                    // either path compare and sort the same way as text.
                                    pTs.Value = s.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

                                    // JSON handling matches the upsert path: null voltage or flag
                                    // properties become the text null, while null STD properties
                                    // become SQL NULL.
                                    pLMV.Value = JsonConvert.SerializeObject(s.LM_VoltageValues);
                                    pHMV.Value = JsonConvert.SerializeObject(s.HM_VoltageValues);
                                    pLMS.Value = s.LM_VoltageValues_STD != null ? JsonConvert.SerializeObject(s.LM_VoltageValues_STD) : DBNull.Value;
                                    pHMS.Value = s.HM_VoltageValues_STD != null ? JsonConvert.SerializeObject(s.HM_VoltageValues_STD) : DBNull.Value;
                                    pLMF.Value = JsonConvert.SerializeObject(s.LM_InUseFlags);
                                    pHMF.Value = JsonConvert.SerializeObject(s.HM_InUseFlags);
                                    pPD.Value = s.ProfileDistance;
                                    pTSD.Value = s.TotalSurveyDistance;
                                    pWD.Value = (object?)s.WaterDepth ?? DBNull.Value;
                                    pRxTx.Value = s.RxTxDistance; 
                                    pRxTxB.Value = s.RxTxDistanceBField;
                                    pRxTxGPS.Value = s.RxTxDistanceGPSBased;
                                    pRxH.Value = s.RxCoilHeight;
                                    pTxH.Value = s.TxCoilHeight;
                                    pRxTxSpecsId.Value = (object?)s.RxTxSpecsId ?? DBNull.Value;
                                    pAuxGpsLat.Value = (object?)s.AuxGpsLatitude ?? DBNull.Value;
                                    pAuxGpsLon.Value = (object?)s.AuxGpsLongitude ?? DBNull.Value;
                                    pAuxGpsEle.Value = (object?)s.AuxGpsElevation ?? DBNull.Value;
                                   
                                    await insertCmd.ExecuteNonQueryAsync();
                                }
                            }

                            // Commit is reached only after all three phases finish, so true tells
                            // the caller every change is stored.
                            await tx.CommitAsync();
                            return true;
                        }
                        catch
                        {
                            // Rollback undoes every phase done so far, then the exception is
                            // rethrown to the outer handler, which turns it into false.
                            await tx.RollbackAsync();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message reaches the console; the false result is the caller's only
                // signal of failure.
                Console.WriteLine($"Error preserving StationStackData IDs for line {lineNumber}: {ex.Message}");
                return false;
            }
        }


        /// <summary>
        /// Removes every StationStackData row, across all lines, and returns how many were removed.
        /// A result of 0 means either an empty table or a failure, since errors are caught and
        /// reported as 0.
        /// </summary>
        public async Task<int> DeleteAllStationStackDataAsync()
        {
            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    // The row delete and the sequence reset share one transaction, so either both
                    // take effect or neither does.
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Delete all station stack data records
                            var deleteCommand = new SQLiteCommand("DELETE FROM StationStackData", connection, transaction);
                            // ExecuteNonQueryAsync reports the number of rows deleted, and that
                            // count is the value returned to the caller.
                            int deletedCount = await deleteCommand.ExecuteNonQueryAsync();
                            
                            // Reset the auto-increment counter by deleting from sqlite_sequence
                            var resetSequenceCommand = new SQLiteCommand("DELETE FROM sqlite_sequence WHERE name = 'StationStackData'", connection, transaction);
                            // sqlite_sequence holds the last AUTOINCREMENT value per table.
                            // Removing the StationStackData entry makes the next assigned key
                            // start again. That table exists only once some table in the database
                            // is declared AUTOINCREMENT. If it is missing, this statement throws,
                            // the row delete is rolled back with it, and 0 is returned.
                            await resetSequenceCommand.ExecuteNonQueryAsync();
                            
                            transaction.Commit();
                            // Logged only after the commit succeeds, so the count printed is the
                            // count actually removed.
                            Console.WriteLine($"DELETE-ALL DEBUG: Deleted {deletedCount} records and reset sequence to start from 1");
                            return deletedCount;
                        }
                        catch
                        {
                            // Undoes the row delete if the sequence reset failed, then rethrows so
                            // the outer handler logs the message and returns 0.
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting all station stack data: {ex.Message}");
                return 0;
            }
        }
    }
}
