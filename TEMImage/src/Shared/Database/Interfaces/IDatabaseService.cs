using System.Data.SQLite;

using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;
using System.Linq.Expressions;

namespace TEMImage.Shared.Database.Interfaces;

/// <summary>
/// Connection, CRUD, change subscription and locking over one SQLite database, with transactions
/// and migration from the base interfaces.
/// </summary>
public interface IDatabaseService : IDatabaseTransaction<IDatabaseService>, IMigratable
{
    bool IsConnected { get; }

    ITableConnection<TTable> CreateNewTableConnection<TTable>()
        where TTable : class, new();

    /// <summary>
    /// Failure is returned as Error; raiseChangedEvent controls whether connecting raises the
    /// changed event.
    /// </summary>
    Task<Error> ConnectAsync(
        string dbPath,
        bool migrate,
        CancellationToken ct = default,
        bool raiseChangedEvent = true);

    /// <summary>
    /// Connect attempt without the raiseChangedEvent option.
    /// </summary>
    Task<Error> TryConnectAsync(
        string dbPath,
        bool migrate,
        CancellationToken ct = default);

    /// <summary>
    /// Ends the current connection.
    /// </summary>
    void Disconnect();

    /// <summary>
    /// Subscriptions are keyed by table type and source; the Action&lt;bool&gt; form receives a
    /// flag with each notification.
    /// </summary>
    void SubscribeToChanges<T>(string source, Action callback, SubscriptionPriority priority = SubscriptionPriority.Default);
    void SubscribeToChanges<T>(string source, Action<bool> callback, SubscriptionPriority priority = SubscriptionPriority.Default);
    /// <summary>
    /// Pass the same delegate that was subscribed.
    /// </summary>
    void UnsubscribeToChanges<T>(string source, Action callback);
    void UnsubscribeToChanges<T>(string source, Action<bool> callback);

    // Core CRUD methods
    bool Insert<T>(T model, int timeoutMs = -1);
    /// <summary>
    /// Async single-row insert with a bool outcome; the overload below takes many rows and returns
    /// a count.
    /// </summary>
    Task<bool> InsertAsync<T>(T model, CancellationToken ct = default);
    /// <summary>
    /// Bulk-inserts many rows of <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">Entity type of the rows.</typeparam>
    /// <returns>The number of rows inserted.</returns>
    Task<int> InsertAsync<T>(IEnumerable<T> models, CancellationToken ct = default);
    /// <summary>
    /// Returns the SQLite rowid of the inserted row.
    /// </summary>
    Task<long> InsertAndReturnRowIdAsync<T>(T model, CancellationToken ct = default);

    /// <summary>
    /// A timeoutMs of -1 is the default value for this parameter.
    /// </summary>
    bool InsertOrReplace<T>(T model, int timeoutMs = -1);
    Task<long> InsertOrReplaceAsync<T>(T model, CancellationToken ct = default);

    bool Update<T>(T model, int timeoutMs = -1);
    /// <summary>
    /// Predicate form updates every matching row with the fields in updates and returns the
    /// affected count.
    /// </summary>
    int Update<T>(Expression<Func<T, bool>> predicate, object updates, int timeoutMs = -1);
    Task<bool> UpdateAsync<T>(T model, CancellationToken ct = default);
    Task<int> UpdateAsync<T>(Expression<Func<T, bool>> predicate, object updates, CancellationToken ct = default);

    /// <summary>
    /// Bulk-updates N rows of <typeparamref name="T"/>, joining each row by
    /// <paramref name="keyColumn"/>.
    /// </summary>
    /// <param name="keyColumn">e.g. "Id" — the column to join on.</param>
    /// <param name="valueColumns">e.g. ["Depths", "DepthIndexes", "ResistivityValues"].</param>
    /// <param name="rows">Each inner array: [keyValue, value1, value2, ...]. Length must match <paramref name="valueColumns"/>.Count + 1.</param>
    /// <returns>Number of rows updated.</returns>
    Task<int> UpdateManyByKeyAsync<T>(
        string keyColumn,
        IReadOnlyList<string> valueColumns,
        IEnumerable<object?[]> rows,
        CancellationToken ct = default);

    /// <summary>
    /// Single-model deletes return a bool; predicate deletes return the number of rows removed.
    /// </summary>
    bool Delete<T>(T model, int timeoutMs = -1);
    Task<bool> DeleteAsync<T>(T model, CancellationToken ct = default);
    int Delete<T>(Expression<Func<T, bool>> predicate, int timeoutMs = -1);
    Task<int> DeleteAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken ct = default);

    /// <summary>
    /// Synchronous, generic async and runtime Type forms of table creation.
    /// </summary>
    void CreateTable<T>(int timeoutMs = -1);
    Task CreateTableAsync<T>(CancellationToken ct = default);
    Task CreateTableAsync(Type tableType, CancellationToken ct = default);

    // Query methods
    IQueryable<T> Query<T>();
    /// <summary>
    /// Runs work with change notifications deferred until it finishes.
    /// </summary>
    Task RunWithDeferredChangeNotificationsAsync(Func<Task> work, CancellationToken ct = default);
    /// <summary>
    /// Raw SQLite command on the current connection; the caller disposes it.
    /// </summary>
    SQLiteCommand CreateCommand();

    /// <summary>
    /// Opens a read-only Stream over the BLOB selected by
    /// <paramref name="column"/> at the given rowid. Caller is responsible
    /// for disposing the stream.
    /// </summary>
    Task<Stream> OpenBlobReadAsync<TTable>(Expression<Func<TTable, byte[]?>> column, long rowId, CancellationToken ct = default);

    /// <summary>
    /// Acquires the per-table lock for <typeparamref name="TTable"/>,
    /// returning an <see cref="IDisposable"/> that releases it on Dispose.
    /// </summary>
    Task<IDisposable> LockTableAsync<TTable>(CancellationToken ct = default);
}
