/*
 * Reports whether it is connected, the connection string and whether a transaction is running. It
 * raises events when the database path changes or the database closes, and lets callers announce
 * that a table type changed, tagged with a source.
 */
using System.Data.SQLite;

using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database.Interfaces;

public interface IDbConnectionHandler
{
    delegate void DatabasePathChangedDelegate(string? connectionString);
    delegate void DatabaseClosedDelegate();

    event DatabasePathChangedDelegate? OnDatabasePathChanged;
    event DatabaseClosedDelegate? OnDatabaseClosed;

    void NotifyTableChanged(string source, Type tableType, int timeoutMs = -1);
    Task NotifyTableChangedAsync(string source, Type tableType, CancellationToken ct = default);

    bool IsConnected { get; }
    string? ConnectionString { get; }
    bool IsTransactionInProgress { get; }
}
