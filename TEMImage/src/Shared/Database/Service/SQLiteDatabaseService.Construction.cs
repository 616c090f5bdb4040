using System.ComponentModel;
using System.Data.SQLite;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Converters;
using TEMImage.Shared.Database.Exceptions;
using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Shared.Database.Service;

public partial class SQLiteDatabaseService<D>
{
    /// <summary>
    /// The tables are the field types of <typeparamref name="D"/>, each with a lock of its own; the
    /// migrations are those <typeparamref name="D"/> lists.
    /// </summary>
    public SQLiteDatabaseService(IWorkspacePathUpdater workspacePathUpdater, ILoggerFactory loggerFactory, IDispatcher dispatcher)
    {
        _workspacePathUpdater = workspacePathUpdater;
        _loggerFactory = loggerFactory;
        _dispatcher = dispatcher;
        _logger = loggerFactory.CreateLogger<SQLiteDatabaseService<D>>();
        _migrations = D.GetMigrations();
        _tables = typeof(D).GetFields().Select(field => field.FieldType).ToList();
        _tableLocks = _tables.ToDictionary(
            table => table,
            table => SemaphoreFactory.CreateSemaphoreSlim(1, 1, loggerFactory, table.TableName(), dispatcher));
        _changeSubscribers = [];
        _eventBuffer = [];
        _connection = new SQLiteConnection();
    }

    /// <summary>
    /// True when a migration that applies to <paramref name="dbVersion"/> on the way to the current
    /// version is a breaking one.
    /// </summary>
    private bool HasBreakingMigration(DatabaseVersion dbVersion)
        => _migrations.Any(m => m.FromVersionRange.Contains(dbVersion)
                                && m.ToVersion > dbVersion
                                && m.ToVersion <= D.GetVersion()
                                && m.IsBreakingChange);

    /// <summary>
    /// Every column of every table must map to a SQLite type, be ignored or be coalesced; a table
    /// that breaks this is refused before anything is created.
    /// </summary>
    private void ValidateProperties()
    {
        foreach (var table in _tables)
        {
            foreach (var property in table.GetProperties().Where(PropertyInTable))
            {
                if (SQLiteTypeConverts.ToSQLiteType(property.PropertyType) is null
                    && property.PropertyType.GetProperties().Length == 0)
                {
                    throw new ColumnAttributesException($"{table.Name}.{property.Name} has no SQLite type");
                }
            }
        }
    }
}
