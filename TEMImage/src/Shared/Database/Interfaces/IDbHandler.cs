/*
 * Gives a per-table semaphore, maps a table name to its type or null, and creates SQLite commands.
 */
using System.Data.SQLite;

using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database.Interfaces;

public interface IDbHandler
{
    TracedSemaphoreSlim GetTableLock(Type tableType);
    Type? GetTableTypeFromName(string tableName);
    SQLiteCommand CreateCommand();
}
