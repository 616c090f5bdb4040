using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;

namespace TEMImager.Services
{
    /// <summary>
    /// TEM项目数据库服务
    /// 🎯 直接操作单个TEM项目数据库文件，负责TEM项目数据管理
    /// 
    /// 📋 职责范围：
    /// • TEM设备数据：站点测量、栈叠处理结果、仪器配置
    /// • 项目数据：测线信息、发射接收器规格、反演模型
    /// • 数据库操作：单个TEM项目的CRUD操作、连接管理
    /// 
    /// 🏗️ 架构定位：
    /// • 作为TEM（时频电磁法）设备的专用数据访问层
    /// • 每个TEM项目对应一个独立的SQLite数据库文件
    /// </summary>
    public partial class TEMDataBaseService : IDisposable, IAsyncDisposable
    {

        /// <summary>
        /// 获取反演模型数据
        /// </summary>
        public async Task<List<InversionModel>> GetInversionModelsAsync(int lineNumber)
        {
            var inversionModels = new List<InversionModel>();

            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                var query = @"
                    SELECT InversionID, InversionName, LineNumber, AverageDataID, UTMx, UTMy, UTMz, Elevation, Latitude, Longitude, DOI, DataFit,
                           Resistivity, Thickness, Datasets, ProfileLocalDistance, CreatedAt, UpdatedAt
                    FROM InversionModel 
                    WHERE LineNumber = @LineNumber
                    ORDER BY InversionName, ProfileLocalDistance";

                using var command = new SQLiteCommand(query, connection);
                command.Parameters.AddWithValue("@LineNumber", lineNumber);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    inversionModels.Add(new InversionModel
                    {
                        InversionID = reader.GetInt64(0),
                        InversionName = reader.GetString(1),
                        LineNumber = reader.GetInt32(2),
                        AverageDataID = reader.GetInt64(3),
                        UTMx = reader.GetDouble(4),
                        UTMy = reader.GetDouble(5),
                        UTMz = reader.GetDouble(6),
                        Elevation = reader.IsDBNull(7) ? null : reader.GetDouble(7),
                        Latitude = reader.GetDouble(8),
                        Longitude = reader.GetDouble(9),
                        DOI = reader.IsDBNull(10) ? null : reader.GetDouble(10),
                        DataFit = reader.IsDBNull(11) ? null : reader.GetDouble(11),
                        Resistivity = !reader.IsDBNull(12) ? JsonConvert.DeserializeObject<double[]>(reader.GetString(12)) ?? Array.Empty<double>() : Array.Empty<double>(),
                        Thickness = !reader.IsDBNull(13) ? JsonConvert.DeserializeObject<double[]>(reader.GetString(13)) ?? Array.Empty<double>() : Array.Empty<double>(),
                        Datasets = !reader.IsDBNull(14) ? JsonConvert.DeserializeObject<List<InvertedDataset>>(reader.GetString(14)) ?? new List<InvertedDataset>() : new List<InvertedDataset>(),
                        ProfileLocalDistance = reader.GetDouble(15),
                        CreatedAt = ParseUtc(reader.GetString(16)),
                        UpdatedAt = ParseUtc(reader.GetString(17))
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting inversion models: {ex.Message}");
            }

            return inversionModels;
        }

        /// <summary>
        /// 获取所有反演模型数据
        /// </summary>
        public async Task<List<InversionModel>> GetAllInversionModelsAsync()
        {
            var inversionModels = new List<InversionModel>();

            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                var query = @"
                    SELECT InversionID, InversionName, LineNumber, AverageDataID, UTMx, UTMy, UTMz, Elevation, Latitude, Longitude, DOI, DataFit,
                           Resistivity, Thickness, Datasets, ProfileLocalDistance, CreatedAt, UpdatedAt
                    FROM InversionModel 
                    ORDER BY LineNumber, InversionName, ProfileLocalDistance";

                using var command = new SQLiteCommand(query, connection);
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    inversionModels.Add(new InversionModel
                    {
                        InversionID = reader.GetInt64(0),
                        InversionName = reader.GetString(1),
                        LineNumber = reader.GetInt32(2),
                        AverageDataID = reader.GetInt64(3),
                        UTMx = reader.GetDouble(4),
                        UTMy = reader.GetDouble(5),
                        UTMz = reader.GetDouble(6),
                        Elevation = reader.IsDBNull(7) ? null : reader.GetDouble(7),
                        Latitude = reader.GetDouble(8),
                        Longitude = reader.GetDouble(9),
                        DOI = reader.IsDBNull(10) ? null : reader.GetDouble(10),
                        DataFit = reader.IsDBNull(11) ? null : reader.GetDouble(11),
                        Resistivity = !reader.IsDBNull(12) ? JsonConvert.DeserializeObject<double[]>(reader.GetString(12)) ?? Array.Empty<double>() : Array.Empty<double>(),
                        Thickness = !reader.IsDBNull(13) ? JsonConvert.DeserializeObject<double[]>(reader.GetString(13)) ?? Array.Empty<double>() : Array.Empty<double>(),
                        Datasets = !reader.IsDBNull(14) ? JsonConvert.DeserializeObject<List<InvertedDataset>>(reader.GetString(14)) ?? new List<InvertedDataset>() : new List<InvertedDataset>(),
                        ProfileLocalDistance = reader.GetDouble(15),
                        CreatedAt = ParseUtc(reader.GetString(16)),
                        UpdatedAt = ParseUtc(reader.GetString(17))
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting all inversion models: {ex.Message}");
            }

            return inversionModels;
        }

        /// <summary>
        /// 根据 InversionName 获取所有关联的物理测线号（去重、非空）。
        /// </summary>
        public async Task<HashSet<int>> GetLineNumbersForInversionNameAsync(string? inversionName)
        {
            var lines = new HashSet<int>();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SQLiteCommand("SELECT DISTINCT LineNumber FROM InversionModel WHERE InversionName = @InversionName", connection);
            command.Parameters.AddWithValue("@InversionName", inversionName ?? string.Empty);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0))
                {
                    lines.Add(reader.GetInt32(0));
                }
            }
            return lines;
        }
        /// <summary>
        /// 删除指定名称的反演模型数据
        /// </summary>
        public async Task<int> DeleteInversionModelsByNameAsync(string inversionName)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                var query = @"
                    DELETE FROM InversionModel 
                    WHERE InversionName = @InversionName";

                using var command = new SQLiteCommand(query, connection);
                command.Parameters.AddWithValue("@InversionName", inversionName);

                int count = await command.ExecuteNonQueryAsync();
                Console.WriteLine($"Deleted {count} inversion models with name '{inversionName}' from database");
                return count;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting inversion models by name: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// 删除所有反演模型数据（清空表）
        /// </summary>
        public async Task<int> DeleteAllInversionModelsAsync()
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                var query = @"
                    DELETE FROM InversionModel";

                using var command = new SQLiteCommand(query, connection);
                int count = await command.ExecuteNonQueryAsync();
                Console.WriteLine($"Deleted ALL {count} inversion models from database");
                return count;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting all inversion models: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// 获取所有项目名称列表
        /// </summary>
        public async Task<List<string>> GetAllProjectNamesAsync()
        {
            var projectNames = new List<string>();
            
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                
                var query = @"
                    SELECT DISTINCT ProjectName 
                    FROM RxTxSpecs 
                    WHERE ProjectName IS NOT NULL AND ProjectName != ''
                    ORDER BY ProjectName";
                
                using var command = new SQLiteCommand(query, connection);
                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var projectName = reader.GetString(0);
                    if (!string.IsNullOrWhiteSpace(projectName))
                    {
                        projectNames.Add(projectName);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting project names: {ex.Message}");
            }
            
            return projectNames;
        }
        
        /// <summary>
        /// 获取数据库摘要信息
        /// </summary>
        public async Task<TemDatabaseSummary> GetDatabaseSummaryAsync()
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                
                var summary = new TemDatabaseSummary();
                
                // 测线数量
                var lineCountQuery = "SELECT COUNT(*) FROM SurveyLines";
                using var lineCountCommand = new SQLiteCommand(lineCountQuery, connection);
                summary.SurveyLinesCount = Convert.ToInt32(await lineCountCommand.ExecuteScalarAsync() ?? 0);
                
                // LM通道测量数量
                var lmCountQuery = "SELECT COUNT(*) FROM RawStackData WHERE Channel = 'LM'";
                using var lmCountCommand = new SQLiteCommand(lmCountQuery, connection);
                summary.RawStackDataLM = Convert.ToInt32(await lmCountCommand.ExecuteScalarAsync() ?? 0);
                
                // HM通道测量数量
                var hmCountQuery = "SELECT COUNT(*) FROM RawStackData WHERE Channel = 'HM'";
                using var hmCountCommand = new SQLiteCommand(hmCountQuery, connection);
                summary.RawStackDataHM = Convert.ToInt32(await hmCountCommand.ExecuteScalarAsync() ?? 0);
                
                // 栈叠数据数量（StationStackData:每个站点的处理结果）
                var stackDataCountQuery = "SELECT COUNT(*) FROM StationStackData";
                using var stackDataCountCommand = new SQLiteCommand(stackDataCountQuery, connection);
                summary.StationStackDataCount = Convert.ToInt32(await stackDataCountCommand.ExecuteScalarAsync() ?? 0);
                
                // 唯一站点数量
                var stationCountQuery = "SELECT COUNT(DISTINCT StationId) FROM RawStackData";
                using var stationCountCommand = new SQLiteCommand(stationCountQuery, connection);
                summary.UniqueStationsCount = Convert.ToInt32(await stationCountCommand.ExecuteScalarAsync() ?? 0);
                
                // RxTx规格数量
                var rxTxCountQuery = "SELECT COUNT(*) FROM RxTxSpecs";
                using var rxTxCountCommand = new SQLiteCommand(rxTxCountQuery, connection);
                summary.RxTxSpecsCount = Convert.ToInt32(await rxTxCountCommand.ExecuteScalarAsync() ?? 0);
                
                
                // 最早和最晚测量时间
                var timeRangeQuery = @"
                    SELECT MIN(Timestamp), MAX(Timestamp) FROM RawStackData";
                using var timeCommand = new SQLiteCommand(timeRangeQuery, connection);
                using var timeReader = await timeCommand.ExecuteReaderAsync();
                if (await timeReader.ReadAsync())
                {
                    if (!timeReader.IsDBNull(0))
                        summary.EarliestMeasurement = ParseUtc(timeReader.GetString(0));
                    if (!timeReader.IsDBNull(1))
                        summary.LatestMeasurement = ParseUtc(timeReader.GetString(1));
                }
                
                return summary;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting database summary: {ex.Message}");
                return new TemDatabaseSummary();
            }
        }
        
        /// <summary>
        /// 获取按测线分组的测量统计
        /// </summary>
        public async Task<List<LineMeasurementSummary>> GetLineMeasurementSummaryAsync()
        {
            var summaries = new List<LineMeasurementSummary>();
            
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                
                // 🎯 按测线 + 通道分组统计，每行就是一个 LM 或 HM 测线
                var query = @"
                    SELECT 
                        r.LineNumber,
                        s.StartTime,
                        s.EndTime,
                        r.Channel,
                        COUNT(*) as MeasurementCount,
                        COUNT(DISTINCT r.StationId) as StationCount,
                        MIN(r.Timestamp) as EarliestMeasurement,
                        MAX(r.Timestamp) as LatestMeasurement
                    FROM RawStackData r
                    LEFT JOIN SurveyLines s ON r.LineNumber = s.LineNumber
                    GROUP BY r.LineNumber, r.Channel
                    ORDER BY r.LineNumber, r.Channel";
                
                using var command = new SQLiteCommand(query, connection);
                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    summaries.Add(new LineMeasurementSummary
                    {
                        LineNumber = reader.GetInt32(0),
                        LineStartTime = reader.IsDBNull(1) ? null : ParseUtc(reader.GetString(1)),
                        LineEndTime = reader.IsDBNull(2) ? null : ParseUtc(reader.GetString(2)),
                        Channel = reader.GetString(3),  // 🎯 每个测线明确对应一个通道
                        MeasurementCount = reader.GetInt32(4),
                        StationCount = reader.GetInt32(5),
                        EarliestMeasurement = ParseUtc(reader.GetString(6)),
                        LatestMeasurement = ParseUtc(reader.GetString(7))
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting line measurement summary: {ex.Message}");
            }
            
            return summaries;
        }

        public async Task<ProjectInfo> GetProjectInfoAsync(string projectName, string instrumentType = "TEM")
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();

                var projectInfo = new ProjectInfo
                {
                    ProjectName = projectName,
                    DbPath = _databasePath,
                    InstrumentType = instrumentType,
                    CreatedAt = DatabaseExists() ? File.GetCreationTime(_databasePath) : DateTime.Now,
                    LastModified = DatabaseExists() ? File.GetLastWriteTime(_databasePath) : DateTime.Now
                };

                // 测线数量（按 LineNumber 去重）
                var snapshotCountQuery = "SELECT COUNT(DISTINCT LineNumber) FROM SurveyLines";
                using var snapshotCountCommand = new SQLiteCommand(snapshotCountQuery, connection);
                projectInfo.TotalLineNumbers = Convert.ToInt32(await snapshotCountCommand.ExecuteScalarAsync() ?? 0);

                
                // RawDataStations统计
                var RawDataQuery = "SELECT COUNT(DISTINCT RawDataId) FROM RawStackData";
                using var RawDataCommand = new SQLiteCommand(RawDataQuery, connection);
                projectInfo.TotalRawDataStations = Convert.ToInt32(await RawDataCommand.ExecuteScalarAsync() ?? 0);

                // LM测量数量 (使用RawStackData表 + Channel字段)
                var lmMeasureQuery = "SELECT COUNT(*) FROM RawStackData WHERE Channel = 'LM'";
                using var lmMeasureCommand = new SQLiteCommand(lmMeasureQuery, connection);
                projectInfo.TotalLMMeasurements = Convert.ToInt32(await lmMeasureCommand.ExecuteScalarAsync() ?? 0);

                // HM测量数量 (使用RawStackData表 + Channel字段)
                var hmMeasureQuery = "SELECT COUNT(*) FROM RawStackData WHERE Channel = 'HM'";
                using var hmMeasureCommand = new SQLiteCommand(hmMeasureQuery, connection);
                projectInfo.TotalHMMeasurements = Convert.ToInt32(await hmMeasureCommand.ExecuteScalarAsync() ?? 0);

                
                // StationStackData统计
                var stationStackdataQuery = "SELECT COUNT(*) FROM StationStackData";
                using var stationStackdataCmd = new SQLiteCommand(stationStackdataQuery, connection);
                projectInfo.TotalStationStackData = Convert.ToInt32(await stationStackdataCmd.ExecuteScalarAsync() ?? 0);

                // RxTxSpecs统计
                var rxTxSpecsQuery = "SELECT COUNT(*) FROM RxTxSpecs";
                using var rxTxSpecsCmd = new SQLiteCommand(rxTxSpecsQuery, connection);
                projectInfo.TotalRxTxSpecs = Convert.ToInt32(await rxTxSpecsCmd.ExecuteScalarAsync() ?? 0);

                // 时间范围
                var timeRangeQuery = @"
                    SELECT MIN(Timestamp), MAX(Timestamp) FROM RawStackData";
                using var timeRangeCommand = new SQLiteCommand(timeRangeQuery, connection);
                using var timeReader = await timeRangeCommand.ExecuteReaderAsync();
                if (await timeReader.ReadAsync())
                {
                    if (!timeReader.IsDBNull(0))
                        projectInfo.EarliestMeasurement = ParseUtc(timeReader.GetString(0));
                    if (!timeReader.IsDBNull(1))
                        projectInfo.LatestMeasurement = ParseUtc(timeReader.GetString(1));
                }

                return projectInfo;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting project info: {ex.Message}");
                return new ProjectInfo
                {
                    ProjectName = projectName,
                    DbPath = _databasePath,
                    InstrumentType = instrumentType,
                    CreatedAt = DateTime.Now,
                    LastModified = DateTime.Now
                };
            }
        }
        /// <summary>
        /// 轻量级写优化：在不影响功能的条件下微调检查点与缓存参数
        /// </summary>
        private async Task ApplyBulkPragmasAsync(SQLiteConnection connection)
        {
            try
            {
                // WAL 模式下额外设置自动检查点间隔
                var walTweaks = _useWal
                    ? "PRAGMA wal_autocheckpoint=1000; PRAGMA cache_size=-20000; PRAGMA temp_store=MEMORY;"
                    : "PRAGMA cache_size=-20000; PRAGMA temp_store=MEMORY;";

                using var pragma = new SQLiteCommand(walTweaks, connection);
                await pragma.ExecuteNonQueryAsync();
            }
            catch
            {
                // 静默失败，不影响功能
            }
        }

        /// <summary>
        /// 运行 SQLite 完整性检查（整库）。返回 "ok" 或错误描述。
        /// </summary>
        public async Task<string> RunIntegrityCheckAsync()
        {
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync();
            using var cmd = new SQLiteCommand("PRAGMA integrity_check;", connection);
            var result = await cmd.ExecuteScalarAsync();
            return result?.ToString() ?? "unknown";
        }

        /// <summary>
        /// 运行 SQLite 快速检查。返回 "ok" 或错误描述。
        /// </summary>
        public async Task<string> RunQuickCheckAsync()
        {
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync();
            using var cmd = new SQLiteCommand("PRAGMA quick_check;", connection);
            var result = await cmd.ExecuteScalarAsync();
            return result?.ToString() ?? "unknown";
        }

        private static string? SerializeDoubleArrayOrNull(double[]? values)
        {
            if (values == null || values.Length == 0) return null;
            var filtered = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
            if (filtered.Length == 0) return null;
            return JsonConvert.SerializeObject(filtered);
        }

        private static double[] SafeDeserializeDoubleArray(string json)
        {
            try
            {
                var arr = JsonConvert.DeserializeObject<double[]>(json);
                if (arr == null || arr.Length == 0) return Array.Empty<double>();
                return arr.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
            }
            catch
            {
                return Array.Empty<double>();
            }
        }

        // ================== ProfilesJson upsert ==================
        public async Task<bool> UpsertProfilesJsonAsync(IEnumerable<ProfileJsonRecord> records)
        {
            var list = records?.ToList() ?? new List<ProfileJsonRecord>();
            if (!list.Any()) return true;
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync();
                using var tx = connection.BeginTransaction();
                try
                {
                    // 先按 ProfileName 删除旧记录（ProfilesJson 以 ProfileName 作为主键）
                    using (var del = new SQLiteCommand("DELETE FROM ProfilesJson WHERE ProfileName = @ProfileName", connection, tx))
                    {
                        var pName = del.Parameters.Add("@ProfileName", System.Data.DbType.String);
                        foreach (var profileName in list.Select(r => r.ProfileName).Distinct())
                        {
                            pName.Value = profileName ?? string.Empty;
                            await del.ExecuteNonQueryAsync();
                        }
                    }

                    // 再插入新记录
                    var sql = @"
                        INSERT INTO ProfilesJson (ProfileName, NModels, NLayers, ProfileData)
                        VALUES (@ProfileName, @NModels, @NLayers, @ProfileData)";

                    using var cmd = new SQLiteCommand(sql, connection, tx);
                    var pName2 = cmd.Parameters.Add("@ProfileName", System.Data.DbType.String);
                    var pN  = cmd.Parameters.Add("@NModels", System.Data.DbType.Int32);
                    var pL  = cmd.Parameters.Add("@NLayers", System.Data.DbType.Int32);
                    var pData = cmd.Parameters.Add("@ProfileData", System.Data.DbType.String);
                    cmd.Prepare();
                    foreach (var r in list)
                    {
                        pName2.Value = r.ProfileName ?? string.Empty;
                        pN.Value = r.NModels;
                        pL.Value = r.NLayers;
                        pData.Value = r.ProfileData ?? string.Empty;
                        await cmd.ExecuteNonQueryAsync();
                    }
                    await tx.CommitAsync();
                    return true;
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error upserting ProfilesJson: {ex.Message}");
                return false;
            }
        }
    }
}
