/*
 * Gives one table type its own SQLite connection, opened from the parent handler's connection
 * string and reopened or dropped when the parent reports a path change or a close. Inserts and
 * queries run on that connection. Inserts are serialized through a table semaphore supplied by the
 * caller, and GetTableLock hands that same semaphore out to others. Transactions are serialized by
 * a separate per-instance semaphore: BeginTransaction acquires it and records the source.
 * CommitTransaction, RollbackTransaction and EndTransaction clear that state and release it, and
 * commit also notifies the parent that the table changed.
 */
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Commands;
using TEMImage.Shared.Database.Exceptions;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Shared.Database.Service;

/// <summary>
/// TTable must be a class with a parameterless constructor, and its TableName is the only table
/// name this service accepts.
/// </summary>
public class SQLiteDatabaseTableService<TTable> : IDbHandler, ITableConnection<TTable>, ITransactionable, IDatabaseTransaction<ITableConnection<TTable>> where TTable : class, new()
{
    /// <summary>
    /// This fixed label is separate from _transactionSource, which holds the source of whichever
    /// caller currently owns the transaction lock.
    /// </summary>
    public string TransactionSource { get; } = "TableService";

    private readonly IDbConnectionHandler _parent;
    /// <summary>
    /// The semaphore is passed in, not created here, so other holders of the same instance share
    /// the lock that Insert takes.
    /// </summary>
    private readonly TracedSemaphoreSlim _tableSemaphore;
    /// <summary>
    /// Null when the parent was not connected at construction or after a close; every data method
    /// checks this before use.
    /// </summary>
    private          SQLiteConnection    _connection;
    private          bool                _inTransaction = false;
    public           bool IsConnected => _connection is not null && _parent.IsConnected;

    private string                _transactionSource   = "";
    /// <summary>
    /// With a count of one, only one transaction can be open per instance, and a second
    /// BeginTransaction blocks until the first ends.
    /// </summary>
    private      SemaphoreSlim       _transactionSemaphore = new(1, 1);
    
    private readonly ILoggerFactory? _loggerFactory;

    /// <summary>
    /// When the parent is not connected yet, _connection stays null until OnParentConnectionChanged
    /// opens it.
    /// </summary>
    public SQLiteDatabaseTableService(IDbConnectionHandler parent, TracedSemaphoreSlim tableSemaphore, ILoggerFactory? loggerFactory = null)
    {
        _parent = parent;
        _loggerFactory = loggerFactory;
        _tableSemaphore = tableSemaphore;
        
        if (parent.IsConnected)
        {
            _connection = new SQLiteConnection(parent.ConnectionString);
            _connection.Open();
        }
        
        _parent.OnDatabasePathChanged += OnParentConnectionChanged;
        _parent.OnDatabaseClosed      += OnParentConnectionClosed;
    }

    ~SQLiteDatabaseTableService()
    {
        _parent.OnDatabasePathChanged -= OnParentConnectionChanged;
        _parent.OnDatabaseClosed      -= OnParentConnectionClosed;
    }

    /// <summary>
    /// If the parent reports a new path but is not connected, the connection is closed and cleared;
    /// otherwise a new one is opened on the given string.
    /// </summary>
    private void OnParentConnectionChanged(string connectionString)
    {
        if (!_parent.IsConnected)
        {
            _connection?.Close();
            _connection = null;
            return;
        }
        
        _connection = new SQLiteConnection(connectionString);
        _connection.Open();
    }

    private void OnParentConnectionClosed()
    {
        _connection?.Close();
        _connection = null;
    }

    public bool Insert(TTable model, int timeoutMs = -1)
    {
        if (_connection is null)
            throw new DatabaseNotConnectedException();
        // With the default of -1 this waits without limit. With a finite timeout, false is
        // returned and nothing is inserted when the lock was not acquired in time.
        if (!_tableSemaphore.Wait(timeoutMs))
            return false;
        
        try
        {
            // The command is built from the model and bound to this instance's connection; true
            // means at least one row was affected.
            var cmd = Generator.GenerateInsertCommand(model, _connection);
            return cmd.ExecuteNonQuery() > 0;
        }

        finally
        {
            _tableSemaphore.Release();
        }
    }

    public async Task<bool> InsertAsync(TTable model, CancellationToken ct = default)
    {
        if (_connection is null)
            throw new DatabaseNotConnectedException();
        // There is no timeout here; a cancelled token throws before the lock is taken, so the
        // finally never releases a lock it does not hold.
        await _tableSemaphore.WaitAsync(ct);

        try
        {
            var cmd = Generator.GenerateInsertCommand(model, _connection);
            return await cmd.ExecuteNonQueryAsync(ct) > 0;
        }

        finally
        {
            _tableSemaphore.Release();
        }
    }

    public IQueryable<TTable> Query()
    {
        if (_connection is null)
            throw new DatabaseNotConnectedException();
        // The provider receives this service, and the connection check applies only when the
        // queryable is created.
        var provider = new SQLiteProvider<TTable>(this, null, _loggerFactory);
        return new SQLiteQueryable<TTable>(provider);
    }

    /// <summary>
    /// Holding the returned semaphore blocks Insert and InsertAsync on this table until it is
    /// released.
    /// </summary>
    public TracedSemaphoreSlim GetTableLock(Type tableType)
    {
        if (_connection is null)
            throw new DatabaseNotConnectedException();
        
        if (tableType != typeof(TTable))
            throw new ArgumentException("Table type does not match");
        
        return _tableSemaphore;
    }

    public Type GetTableTypeFromName(string tableName)
    {
        if (tableName != typeof(TTable).TableName())
            throw new ArgumentException("Table name does not match");
        
        return typeof(TTable);
    }

    public SQLiteCommand CreateCommand()
    {
        if (_connection is null)
            throw new DatabaseNotConnectedException();
        return _connection.CreateCommand();
    }
    
    public void CommitTransaction(int timeoutMs = -1)
    {
        if (!_inTransaction) return;
        _inTransaction = false;   
        // The source is copied before the field is cleared, because the notification needs it.
        var source = _transactionSource;
        _transactionSource = string.Empty;
        // The change is reported before the semaphore is released, so the next transaction cannot
        // start until listeners have been notified. If notification throws, the semaphore is
        // still released.
        try
        {
            _parent.NotifyTableChanged(source, typeof(TTable), timeoutMs);
        }
        finally
        {
            _transactionSemaphore.Release();
        }
    }
    
    public async Task CommitTransactionAsync(CancellationToken ct = default)
    {
        if (!_inTransaction) return;
        _inTransaction = false;
        var source = _transactionSource;
        _transactionSource = string.Empty;
        try
        {
            await _parent.NotifyTableChangedAsync(source, typeof(TTable), ct);
        }
        finally
        {
            _transactionSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Only the bookkeeping is undone here: state is cleared and the lock released, and the SQLite
    /// transaction itself is not touched.
    /// </summary>
    public void RollbackTransaction()
    {
        if (!_inTransaction) return;
        _inTransaction = false;
        _transactionSource = string.Empty;
        _transactionSemaphore.Release();
    }
    
    public Task RollbackTransactionAsync()
    {
        RollbackTransaction();
        return Task.CompletedTask;
    }

    public void EndTransaction()
    {
        if (!_inTransaction) return;
        _inTransaction = false;
        _transactionSource = string.Empty;
        _transactionSemaphore.Release();
    }
    
    /// <summary>
    /// Requires a connected parent and a non-null connection before any waiting, so a failed check
    /// never holds the lock.
    /// </summary>
    public ITransaction BeginTransaction(string source, int timeoutMs = -1)
    {
        if (!IsConnected)
            throw new DatabaseNotConnectedException();
        if (_connection is null)
            throw new NullReferenceException("Connection is null, this should not happen if parent is connected.");
        
        // A finite timeout that expires throws, naming both the requesting source and the source
        // currently holding the lock.
        if (!_transactionSemaphore.Wait(timeoutMs))
            throw new TransactionTimeoutException(source, _transactionSource);
        
        _inTransaction = true;
        _transactionSource = source;
        
        try
        {
            var transaction = _connection.BeginTransaction();
            return new Transaction(transaction, this, _loggerFactory?.CreateLogger<Transaction>(), source);
        }

        catch
        {
            _inTransaction = false;
            _transactionSource = string.Empty;
            _transactionSemaphore.Release();
            throw;
        }
    }
    
    public async Task<ITransaction> BeginTransactionAsync(string source, CancellationToken ct = default)
    {
        if (!IsConnected)
            throw new DatabaseNotConnectedException();
        if (_connection is null)
            throw new NullReferenceException("Connection is null, this should not happen if parent is connected.");
        
        // Cancellation while waiting is reported as TransactionCanceledException with the current
        // holder's source, and the lock is never acquired.
        try { await _transactionSemaphore.WaitAsync(ct); }
        catch (OperationCanceledException){ throw new TransactionCanceledException(source, _transactionSource, ct); }
        
        _inTransaction = true;
        _transactionSource = source;
        
        try
        {
            var transaction = _connection.BeginTransaction();
            return new Transaction(transaction, this, _loggerFactory?.CreateLogger<Transaction>(), source);
        }

        catch
        {
            _inTransaction = false;
            _transactionSource = string.Empty;
            _transactionSemaphore.Release();
            throw;
        }
    }

    /// <summary>
    /// A nested call with the same source runs inside the open transaction and leaves the commit to
    /// the outer call. For example, inside InTransaction("Import"), a second
    /// InTransaction("Import") runs directly. A call with source "Sync" waits on the semaphore
    /// instead. If the action throws, Commit is skipped and the using block disposes the
    /// transaction uncommitted.
    /// </summary>
    public void InTransaction(string source, Action<ITableConnection<TTable>> action, int timeoutMs = -1)
    {
        if (_inTransaction && _transactionSource == source)
        {
            action(this);
            return;
        }
        
        using var transaction = BeginTransaction(source, timeoutMs);
        action(this);
        transaction.Commit();
    }
    
    /// <summary>
    /// This works like InTransaction but returns the action's result, and the result is returned
    /// only after the commit completes.
    /// </summary>
    public async Task<TResult> InTransactionAsync<TResult>(string source, Func<ITableConnection<TTable>, Task<TResult>> action, CancellationToken ct = default)
    {
        if (_inTransaction && _transactionSource == source)
        {
            return await action(this);
        }
        
        using var transaction = await BeginTransactionAsync(source, ct);
        var result = await action(this);
        await transaction.CommitAsync(ct);
        return result;
    }
    
    public async Task InTransactionAsync(string source, Func<ITableConnection<TTable>, Task> action, CancellationToken ct = default)
    {
        if (_inTransaction && _transactionSource == source)
        {
            await action(this);
            return;
        }
        
        using var transaction = await BeginTransactionAsync(source, ct);
        await action(this);
        await transaction.CommitAsync(ct);
    }
}
