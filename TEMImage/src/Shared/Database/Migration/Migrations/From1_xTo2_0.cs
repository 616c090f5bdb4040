using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using TEMImage.Features.DataStacking.Settings;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Migration;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Processing;

namespace TEMImage.Shared.Database.Migration.Migrations;

/// <summary>
/// Migrates a database from the 0.1–1.14 range to 2.0.
/// </summary>
public sealed class From1_xTo2_0 : IMigration
{
    /// <inheritdoc/>
    public DatabaseVersionRange FromVersionRange => new(new DatabaseVersion(0, 1), new DatabaseVersion(1, 14));

    /// <inheritdoc/>
    public DatabaseVersion ToVersion => new(2, 0);

    /// <inheritdoc/>
    public bool IsBreakingChange => false;

    /// <inheritdoc/>
    public async Task MigrateAsync(IDatabaseService conn)
    {
        // Skipped when Elevation is gone or Altitude already exists, so a rerun, or a table
        // holding both columns, does not fail.
        await RenameColumnIfPresentAsync(conn, typeof(StationStackTable).TableName(), "Elevation", "Altitude");
        await AddColumnIfMissingAsync(conn, typeof(StationStackTable).TableName(), "DigitalElevation", "REAL NULL");
        await AddColumnIfMissingAsync(conn, typeof(StationModelTable).TableName(), "DigitalElevation", "REAL NULL");

        foreach (var table in new[]
        {
            typeof(ProjectsTable).TableName(),
            typeof(LineTable).TableName(),
            typeof(InversionRunTable).TableName(),
            typeof(ResistivityGridSetTable).TableName(),
            typeof(ProfileListTable).TableName()
        })
        {
            await AddColumnIfMissingAsync(conn, table, "SortOrder", "INTEGER");
            // A column added without a default is null for existing rows. Setting 0 here gives
            // them a defined sort order, and only null rows are touched.
            await ExecuteAsync(conn, $"UPDATE {table} SET SortOrder = 0 WHERE SortOrder IS NULL");
        }

        await conn.CreateTableAsync(typeof(BasemapOrderTable));
        // The NOT NULL column needs a constant default, because SQLite cannot add a NOT NULL
        // column to a table with rows unless a default is given.
        await AddColumnIfMissingAsync(conn, typeof(BasemapOrderTable).TableName(), "UrlTemplate", "TEXT NOT NULL DEFAULT ''");

        /*
         * Raw readings gain their UTM time (seeded from the GPS time), projects gain a
         * ProcessingSettings column, and the ProjectModelSettings table is dropped.
         */
        await AddColumnIfMissingAsync(conn, typeof(RawDataTable).TableName(), "UtmTime", "TEXT NOT NULL DEFAULT '0001-01-01T00:00:00.0000000'");
        // UtmTime is seeded from GpsTime only while it still holds the column default sentinel. A
        // row with a real UtmTime is never overwritten on a rerun.
        await ExecuteAsync(conn, "UPDATE Data SET UtmTime = GpsTime WHERE UtmTime = '0001-01-01T00:00:00.0000000'");
        await AddColumnIfMissingAsync(conn, typeof(ProjectsTable).TableName(), "ProcessingSettings", "TEXT NULL");
        await ExecuteAsync(conn, "DROP TABLE IF EXISTS ProjectModelSettings");

        /*
         * Protocols gain a BarWidth column, computed from instrument type and sounding distance.
         * Existing rows are backfilled from the project's stored stacking sounding distance, or the
         * stacking settings' default when none is stored.
         */
        await AddColumnIfMissingAsync(conn, typeof(ProtocolTable).TableName(), "BarWidth", "REAL NOT NULL DEFAULT 0");
        // Runs after the BarWidth column exists and before any line-configuration work. Rows whose
        // stored width is exactly 0, whether from the column default or a real zero, are
        // recomputed every time the migration runs.
        await BackfillBarWidthsAsync(conn);

        /*
         * Lines become members of line configurations. The new tables and columns are created and
         * every project without a configuration gets one active configuration built from its
         * existing lines.
         */
        await AddColumnIfMissingAsync(conn, typeof(LineTable).TableName(), "Origin", "INTEGER NOT NULL DEFAULT 0");
        await conn.CreateTableAsync(typeof(LineConfigTable));
        await conn.CreateTableAsync(typeof(ConfigLineTable));
        await conn.CreateTableAsync(typeof(LineStationTable));
        // Must run after the LineConfig, ConfigLine and LineStation tables exist and after
        // LineTable gains Origin, since the SQL reads MAX(Origin).
        await BackfillLineConfigurationsAsync(conn);
        await conn.CreateTableAsync(typeof(RawDataLineMembershipTable));
        // Added after BackfillLineConfigurationsAsync and indexed before
        // BackfillConfigLineIdsAsync fills it.
        await AddColumnIfMissingAsync(conn, typeof(LineTable).TableName(), "ConfigLineId", "INTEGER NULL");
        await CreateIndexAsync(conn, typeof(LineTable).TableName(), nameof(LineTable.ConfigLineId));
        // Resolves through the configurations and configuration lines that the backfill above
        // created. Run before it, this step would insert no memberships.
        await BackfillRawMembershipsAsync(conn);
        // Runs after the configuration lines exist. Rows that find no match keep a null
        // ConfigLineId, because the subquery returns null.
        await BackfillConfigLineIdsAsync(conn);

        /*
         * Holds the user's edited station label on a saved line's node; null for every existing row.
         */
        await AddColumnIfMissingAsync(conn, typeof(LineStationTable).TableName(), "DisplayStationNumber", "INTEGER NULL");

        /*
         * GPS0 position per protocol, backfilled below from the project's stored STB file.
         */
        await AddColumnIfMissingAsync(conn, typeof(ProtocolTable).TableName(), "Gps0Position", "BLOB NULL");
        // Reads instrument files, so it must run after the Gps0Position column has been added.
        await BackfillGps0PositionsAsync(conn);

        /*
         * Indexes on the foreign-key columns that raw data, line station, station model and station
         * stack lookups filter by.
         */
        await CreateIndexAsync(conn, typeof(RawDataTable).TableName(), nameof(RawDataTable.FileId));
        await CreateIndexAsync(conn, typeof(RawDataTable).TableName(), nameof(RawDataTable.LineId));
        await CreateIndexAsync(conn, typeof(LineStationTable).TableName(), nameof(LineStationTable.StationId));
        await CreateIndexAsync(conn, typeof(LineStationTable).TableName(), nameof(LineStationTable.ProjectId));
        await CreateIndexAsync(conn, typeof(StationModelTable).TableName(), nameof(StationModelTable.LineId));
        await CreateIndexAsync(conn, typeof(StationStackTable).TableName(), nameof(StationStackTable.FileId));
        await CreateIndexAsync(conn, typeof(StationStackTable).TableName(), nameof(StationStackTable.LineId));

        /*
         * Per-project colour, size and symbol for the map's station, off-line raw and highlight
         * markers, plus a line colour on ProfileListTable. All columns are nullable so unset values
         * fall back to their defaults.
         */
        foreach (var (column, definition) in new[] {
            (nameof(ProjectMapCustomizationTable.StationColorArgb), "INTEGER NULL"),
            (nameof(ProjectMapCustomizationTable.StationSize), "REAL NULL"),
            (nameof(ProjectMapCustomizationTable.StationSymbolType), "INTEGER NULL"),
            (nameof(ProjectMapCustomizationTable.RawOffLineColorArgb), "INTEGER NULL"),
            (nameof(ProjectMapCustomizationTable.RawOffLineSize), "REAL NULL"),
            (nameof(ProjectMapCustomizationTable.RawOffLineSymbolType), "INTEGER NULL"),
            (nameof(ProjectMapCustomizationTable.HighlightColorArgb), "INTEGER NULL"),
            (nameof(ProjectMapCustomizationTable.HighlightSize), "REAL NULL"),
            (nameof(ProjectMapCustomizationTable.HighlightSymbolType), "INTEGER NULL")
        })
        {
            await AddColumnIfMissingAsync(conn, typeof(ProjectMapCustomizationTable).TableName(), column, definition);
        }
        await AddColumnIfMissingAsync(conn, typeof(ProfileListTable).TableName(), nameof(ProfileListTable.LineColorArgb), "INTEGER NULL");
    }

    /// <summary>
    /// Backfills BarWidth for every protocol row that has none yet. Instruments that need a sounding
    /// distance read it from the project's stored ProcessingSettings, falling back to the stacking
    /// settings' default when none is stored.
    /// </summary>
    private static async Task BackfillBarWidthsAsync(IDatabaseService conn)
    {
        var protocols = await conn.Query<ProtocolTable>().ToListAsync();
        // A zero width marks a row as not yet backfilled, so the loop can be run again without
        // overwriting widths that were already computed.
        foreach (var protocol in protocols.Where(protocol => protocol.BarWidth == 0))
        {
            var soundingDistance = 0.0;
            // Only instruments that need a sounding distance look up their project. The rest are
            // computed with a distance of 0.0.
            if (BarWidth.NeedsSoundingDistance(protocol.InstrumentType))
            {
                var project = await conn.Query<ProjectsTable>().FirstOrDefaultAsync(project => project.ProjectId == protocol.ProjectId);
                // A missing project, a null settings string, absent stacking settings or JSON that
                // cannot be read all produce null here. In each case the width comes from a
                // freshly constructed StackingSettings default.
                soundingDistance = ReadStoredSoundingDistance(project?.ProcessingSettings)
                    ?? new StackingSettings().MinDistanceThreshold;
            }

            await conn.UpdateAsync<ProtocolTable>(
                row => row.ProtocolId == protocol.ProtocolId,
                new
                {
                    BarWidth = BarWidth.ComputeBarWidth(protocol.InstrumentType, soundingDistance)
                });
        }
    }

    /// <summary>
    /// Reads the stacking sounding distance from a project's ProcessingSettings JSON; null if no
    /// stacking settings are stored or the JSON fails to parse.
    /// </summary>
    private static double? ReadStoredSoundingDistance(string? processingSettings)
    {
        try
        {
            // Null-conditional access means a null result from the serializer, or null stacking
            // settings, returns null instead of throwing.
            return ProcessingSettingsSerializer.Deserialize(processingSettings)?.Stacking?.MinDistanceThreshold;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates one active LineConfigTable row per project that has none yet, named from the highest
    /// origin among its lines, and fills it with the project's existing lines and their stations.
    /// </summary>
    private static async Task BackfillLineConfigurationsAsync(IDatabaseService conn)
    {
        var configTable = typeof(LineConfigTable).TableName();
        var configLineTable = typeof(ConfigLineTable).TableName();
        var lineTable = typeof(LineTable).TableName();
        var stationTable = typeof(StationStackTable).TableName();

        // Inserts one row per project that has lines and no configuration yet, so a rerun adds
        // nothing. Projects without any lines get no configuration. For example, a project whose
        // lines have origins 0, 1 and 2 gets the name 'Manual' and Kind 2.
        await ExecuteAsync(conn,
            $"""
            INSERT INTO {configTable} (ProjectId, Name, Kind, CreatedAt, IsActive, SortOrder)
            SELECT ProjectId, CASE MAX(Origin) WHEN 1 THEN 'Auto-divided' WHEN 2 THEN 'Manual' ELSE 'Imported' END,
                   MAX(Origin), @createdAt, 1, 0
              FROM {lineTable}
             WHERE NOT EXISTS (SELECT 1 FROM {configTable} lc WHERE lc.ProjectId = {lineTable}.ProjectId)
             GROUP BY ProjectId
            """,
            ("@createdAt", DateTime.UtcNow.ToString("o")));

        /*
         * Each existing line becomes a line of its project's active configuration and keeps its
         * LineId as ConfigLineId, so existing station references resolve to it.
         */
        await ExecuteAsync(conn,
            $"""
            INSERT OR IGNORE INTO {configLineTable}
            (ConfigLineId, ConfigId, ProjectId, LineNumber, LineStartTime, LineEndTime, SortOrder, Origin, GeometryJson)
            SELECT lt.LineId,
                   (SELECT lc.ConfigId FROM {configTable} lc
                     WHERE lc.ProjectId = lt.ProjectId AND lc.IsActive = 1
                     ORDER BY lc.ConfigId LIMIT 1),
                   lt.ProjectId, lt.LineNumber, lt.LineStartTime, lt.LineEndTime, lt.SortOrder, lt.Origin, NULL
              FROM {lineTable} lt
             WHERE EXISTS (SELECT 1 FROM {configTable} lc WHERE lc.ProjectId = lt.ProjectId AND lc.IsActive = 1)
            """);

        /*
         * One node per station under a configuration line, ordered by profile coordinate, then time,
         * then station id.
         */
        await ExecuteAsync(conn,
            $"""
            INSERT OR IGNORE INTO {typeof(LineStationTable).TableName()}
            (ConfigLineId, StationId, ProjectId, LineProfileCoordinate, OrderIndex)
            SELECT ss.LineId, ss.StationId, ss.ProjectId, ss.LineProfileCoordinate,
                   ROW_NUMBER() OVER (PARTITION BY ss.LineId ORDER BY COALESCE(ss.LineProfileCoordinate, ss.GlobalProfileCoordinate), ss.Time, ss.StationId) - 1
              FROM {stationTable} ss WHERE ss.LineId IS NOT NULL
                AND EXISTS (SELECT 1 FROM {configLineTable} cl WHERE cl.ConfigLineId = ss.LineId)
            """);
    }

    /// <summary>
    /// Back-populates RawDataLineMembershipTable from the old RawDataTable.LineId assignment,
    /// resolving the line through LineTable.LineNumber to the project's active configuration line.
    /// Rows that resolve to no active configuration line are skipped.
    /// </summary>
    private static async Task BackfillRawMembershipsAsync(IDatabaseService conn)
    {
        var membershipTable = typeof(RawDataLineMembershipTable).TableName();
        var rawTable = typeof(RawDataTable).TableName();
        var lineTable = typeof(LineTable).TableName();
        var configTable = typeof(LineConfigTable).TableName();
        var configLineTable = typeof(ConfigLineTable).TableName();

        // Joins on LineNumber rather than LineId. If one active configuration holds two lines with
        // the same number, a raw row matches both. OrderIndex is zero-based for each configuration
        // line, and ties are broken by UtmTime and then RawDataId.
        await ExecuteAsync(conn,
            $"""
            INSERT OR IGNORE INTO {membershipTable} (ConfigLineId, RawDataId, LineProfileCoordinate, OrderIndex)
            SELECT cl.ConfigLineId, r.RawDataId, COALESCE(r.LineProfileCoordinate, r.GlobalProfileCoordinate),
                   ROW_NUMBER() OVER (PARTITION BY cl.ConfigLineId ORDER BY COALESCE(r.LineProfileCoordinate, r.GlobalProfileCoordinate), r.UtmTime, r.RawDataId) - 1
              FROM {rawTable} r INNER JOIN {lineTable} l ON l.LineId = r.LineId
              INNER JOIN {configTable} c ON c.ProjectId = l.ProjectId AND c.IsActive = 1
              INNER JOIN {configLineTable} cl ON cl.ConfigId = c.ConfigId AND cl.LineNumber = l.LineNumber
             WHERE r.LineId IS NOT NULL
            """);
    }

    /// <summary>
    /// Points every LineTable row without a ConfigLineId at the configuration line with the same
    /// LineNumber in the project's active configuration.
    /// </summary>
    private static Task BackfillConfigLineIdsAsync(IDatabaseService conn)
        => ExecuteAsync(conn,
            $"""
            UPDATE {typeof(LineTable).TableName()}
            SET ConfigLineId = (SELECT cl.ConfigLineId FROM {typeof(ConfigLineTable).TableName()} cl
                INNER JOIN {typeof(LineConfigTable).TableName()} c ON c.ConfigId = cl.ConfigId
                WHERE c.ProjectId = {typeof(LineTable).TableName()}.ProjectId AND c.IsActive = 1
                  AND cl.LineNumber = {typeof(LineTable).TableName()}.LineNumber LIMIT 1)
            WHERE ConfigLineId IS NULL
            """);

    /// <summary>
    /// Backfills <see cref="ProtocolTable.Gps0Position"/> for every protocol that has none, reading
    /// <c>STBHeader.Aux.GPS0_XYZPos</c> from the first stored STB file of the protocol's project.
    /// Protocols whose project has no stored file contents, or whose file fails to parse, are skipped.
    /// </summary>
    private static async Task BackfillGps0PositionsAsync(IDatabaseService conn)
    {
        var protocols = await conn.Query<ProtocolTable>().ToListAsync();

        foreach (var protocol in protocols)
        {
            // A non-empty stored position is kept as it is, which makes reruns cheap.
            if (protocol.Gps0Position is { Length: > 0 })
            {
                continue;
            }

            var projectId = protocol.ProjectId;
            // Takes whichever STB file for the project the query returns first. Every protocol in
            // that project receives the same position.
            var bytes = await conn.Query<STBFileTable>()
                .Where(file => file.ProjectId == projectId)
                .Select(file => file.FileContents)
                .FirstOrDefaultAsync();

            // Null or empty file contents leave the position unset.
            if (bytes is not { Length: > 0 })
            {
                continue;
            }

            Vector3 gps0;
            try
            {
                using var stream = new System.IO.MemoryStream(bytes, writable: false);
                var aux = STBReaderNET.STB.STBFile.Read(stream).Header.Aux;
                gps0 = aux.GPS0_XYZPos;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Truncated or corrupt STB: leave Gps0Position unset.
                continue;
            }

            await conn.UpdateAsync<ProtocolTable>(
                row => row.ProtocolId == protocol.ProtocolId,
                new { Gps0Position = new double[] { gps0.X, gps0.Y, gps0.Z } });
        }
    }

    /// <summary>Renames a table column only when the old shape still exists, keeping repeated migration runs safe.</summary>
    private static async Task RenameColumnIfPresentAsync(IDatabaseService conn, string table, string oldColumn, string newColumn)
    {
        var columns = await LoadColumnsAsync(conn, table);
        // The rename happens only if the old column exists and the new one does not. Otherwise the
        // table is left as it is.
        if (columns.Contains(oldColumn) && !columns.Contains(newColumn))
        {
            await ExecuteAsync(conn, $"ALTER TABLE {table} RENAME COLUMN {oldColumn} TO {newColumn}");
        }
    }

    /// <summary>Adds a column only when it is missing, avoiding duplicate-column failures.</summary>
    private static async Task AddColumnIfMissingAsync(IDatabaseService conn, string table, string column, string definition)
    {
        var columns = await LoadColumnsAsync(conn, table);
        if (!columns.Contains(column))
        {
            await ExecuteAsync(conn, $"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        }
    }

    /// <summary>Creates an index unless one with the same name already exists.</summary>
    private static async Task CreateIndexAsync(IDatabaseService conn, string table, string column)
    {
        // The index name is built from the table and column, so the same pair always maps to the
        // same index and IF NOT EXISTS makes a rerun do nothing.
        await ExecuteAsync(conn, $"CREATE INDEX IF NOT EXISTS ix_{table}_{column} ON {table}({column})");
    }

    /// <summary>Loads SQLite column names for one table; caller still is responsible for mutation statements.</summary>
    private static async Task<HashSet<string>> LoadColumnsAsync(IDatabaseService conn, string table)
    {
        using SQLiteCommand command = conn.CreateCommand();
        command.CommandText = $"PRAGMA table_info({table})";
        using DbDataReader reader = await command.ExecuteReaderAsync();
        // SQLite column names are case-insensitive, so the lookup ignores case to match.
        HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync())
        {
            // A null name would be stored as an empty string, which matches no real column.
            columns.Add(reader["name"].ToString() ?? string.Empty);
        }
        return columns;
    }

    /// <summary>Executes migration DDL/DML with the given parameters.</summary>
    private static async Task ExecuteAsync(IDatabaseService conn, string sql, params (string Name, object? Value)[] parameters)
    {
        using SQLiteCommand command = conn.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, var value) in parameters)
        {
            // Parameters are bound by name. Only values go through parameters, while table and
            // column names are interpolated into the SQL text.
            command.Parameters.AddWithValue(name, value);
        }
        await command.ExecuteNonQueryAsync();
    }
}
