using System.ComponentModel;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Commands;
using TEMImage.Shared.Database.Converters;
using TEMImage.Shared.Database.Exceptions;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Migration;
using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;
using TEMImage.Shared.Utilities;

namespace TEMImage.Shared.Database.Service;

public partial class SQLiteDatabaseService<D> : ITransactionable, IDbConnectionHandler, IDbHandler, IDatabaseService<D>,
    IDatabaseService, IDatabaseTransaction<IDatabaseService>, IMigratable
    where D : IDatabaseStructure
{
    /// <summary>
    /// Full SQLite connection string built by ConnectAsync and passed to OnDatabasePathChanged
    /// subscribers; DisconnectInternal resets it to an empty string, not null.
    /// </summary>
    private string? _connectionString;
    /// <summary>
    /// Path of the connected file; set only when ConnectAsync runs with raiseChangedEvent true, and
    /// emptied by DisconnectInternal.
    /// </summary>
    private string? _path;
    /// <summary>
    /// Open handle on the "&lt;db&gt;.lock" file, held with FileShare.None for the whole connection
    /// so that a second opener of the same database gets a sharing violation.
    /// </summary>
    private FileStream? _lockFile;
    /// <summary>
    /// Path of that lock file, kept separately so DisconnectInternal can delete the file after the
    /// handle is disposed.
    /// </summary>
    private string? _lockPath;

    /// <summary>
    /// The subscription source identifier used for internal "whole database
    /// changed" notifications (e.g. connecting, migrating).
    /// </summary>
    private const string DatabaseTransactionSource = "Database";

    #region _databaseactions

    /// <summary>
    /// Source name this service uses for its own whole-database notifications and for the
    /// transaction InitializeAsync opens.
    /// </summary>
    public string TransactionSource => DatabaseTransactionSource;

    /// <summary>
    /// The single connection that every command, transaction and blob stream in this class runs on;
    /// on disconnect it is replaced by an unopened instance rather than set to null.
    /// </summary>
    private SQLiteConnection? _connection;
    private bool _connected;
    private readonly IWorkspacePathUpdater _workspacePathUpdater;
    /// <summary>
    /// Migrations considered by MigrateAsync, which filters them by version and runs them in the
    /// order this collection yields them.
    /// </summary>
    private readonly ICollection<IMigration> _migrations;
    /// <summary>
    /// One single-slot semaphore per registered table type, added by GenerateCreateTableCommand.
    /// Statement methods index it directly, so using a type that was never created as a table makes
    /// the Dictionary indexer throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Type, TracedSemaphoreSlim> _tableLocks;
    /// <summary>
    /// Single slot shared by all transactions: BeginTransaction takes it, and commit, rollback or
    /// EndTransaction release it, so at most one transaction is open at a time.
    /// </summary>
    private readonly TracedSemaphoreSlim _transactionSemaphore = new(1, 1, "Transaction");
    /// <summary>
    /// Table types registered so far, in registration order; NotifyAll walks this list and
    /// GetTableTypeFromName searches it.
    /// </summary>
    private readonly List<Type> _tables;

    /// <summary>
    /// Schema version the service works at. PropertyInTable compares column version attributes
    /// against it, so it must be set before tables are created or updated by model.
    /// </summary>
    public DatabaseVersion Version { get; private set; }

    /// <summary>
    /// True from acquiring the transaction slot until commit or rollback; while it is set, writes
    /// add their table type to _eventBuffer instead of notifying.
    /// </summary>
    private bool _transactionInProgress;
    /// <summary>
    /// Together with _transactionOwner this identifies the open transaction;
    /// CanJoinCurrentTransaction compares both against the caller to decide whether it may join.
    /// </summary>
    private string _transactionSource = string.Empty;
    private object? _transactionOwner;
    /// <summary>
    /// Subscribers keyed by (priority, source); each EventHandlerList maps a table type to the
    /// combined callbacks registered for it.
    /// </summary>
    private readonly Dictionary<SubscriptionInfo, EventHandlerList> _changeSubscribers;
    /// <summary>
    /// Table types written during the open transaction. Because it is a set, repeated writes to one
    /// table produce a single notification at commit.
    /// </summary>
    private readonly HashSet<Type> _eventBuffer;
    /// <summary>
    /// Nesting count of RunWithDeferredChangeNotificationsAsync scopes across all flows, updated
    /// with Interlocked; any value above zero makes NotifyAsync queue instead of dispatch.
    /// </summary>
    private int _notificationDeferDepth;
    private readonly object _deferredNotificationsLock = new();
    /// <summary>
    /// Notifications queued while deferral is active, guarded by _deferredNotificationsLock and
    /// deduplicated on the full (source, type, changedDatabase) tuple.
    /// </summary>
    private readonly List<(string source, Type type, bool changedDatabase)> _deferredNotifications = [];
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// Per-async-flow marker identifying which logical flow currently holds the
    /// single-owner transaction slot in <see cref="_transactionSemaphore"/>.
    /// A fresh marker is installed each time a transaction is begun via
    /// <see cref="BeginTransaction"/>/<see cref="BeginTransactionAsync"/>, and
    /// child flows forked from it (e.g. via <c>Task.Run</c>) inherit the marker.
    /// Concurrent siblings see either the default/stale value or a different
    /// marker, so they cannot enter the transaction body and must wait.
    /// </summary>
    private static readonly AsyncLocal<object?> _transactionFlow = new();

    /// <summary>
    /// Reflects the shared flag only; it does not tell whether the calling flow owns the
    /// transaction.
    /// </summary>
    public bool IsTransactionInProgress => _transactionInProgress;

    private void RaiseDatabaseClosedEvent()
    {
        DatabaseClosedEvent?.Invoke();
    }

    private void RaiseDatabaseChangedEvent()
    {
        // Passes the current connection string, which right after a successful connect is the new
        // file's string.
        DatabaseChangedEvent?.Invoke(_connectionString);
    }

    private event IDbConnectionHandler.DatabaseClosedDelegate? DatabaseClosedEvent;
    private event IDbConnectionHandler.DatabasePathChangedDelegate? DatabaseChangedEvent;

    /// <summary>
    /// Explicit interface event backed by the private event, so subscribers attach through
    /// IDbConnectionHandler.
    /// </summary>
    event IDbConnectionHandler.DatabaseClosedDelegate IDbConnectionHandler.OnDatabaseClosed
    {
        add => DatabaseClosedEvent += value;
        remove => DatabaseClosedEvent -= value;
    }

    event IDbConnectionHandler.DatabasePathChangedDelegate IDbConnectionHandler.OnDatabasePathChanged
    {
        add => DatabaseChangedEvent += value;
        remove => DatabaseChangedEvent -= value;
    }

    #region _implementation

    public string? DatabasePath
    {
        get => _path;
    }

	public bool IsConnected => _connected;
	public string? ConnectionString => _connectionString;

    public ITableConnection<TTable> CreateNewTableConnection<TTable>() where TTable : class, new()
    {
        // Accepts TTable only if D declares a field of exactly that type. The lock comes from
        // _tableLocks, so the table must also have been created through this service first, or the
        // indexer throws.
        if (typeof(D).GetFields().Any(f => f.FieldType == typeof(TTable)))
        {
            return new SQLiteDatabaseTableService<TTable>(this, _tableLocks[typeof(TTable)], _loggerFactory);
        }

        throw new TableNotFoundException(typeof(TTable));
    }

    public void NotifyTableChanged(string source, Type tableType, int timeoutMs = -1)
    {
        // Blocking variant that goes through Notify; with the default -1 it waits until every
        // subscriber has finished, unless notifications are currently deferred.
        Notify(source, tableType, false, timeoutMs);
    }

    public async Task NotifyTableChangedAsync(string source, Type tableType, CancellationToken ct = default)
    {
        await NotifyAsync(source, tableType, false, ct);
    }

    public Error Connect(string dbPath)
    {
        // Disconnects and raises the closed event here; the same call inside ConnectAsync then
        // finds _connected false and raises nothing a second time.
        DisconnectInternal(true);
        // Runs the async connect on a thread-pool thread and blocks on its result, so the awaits
        // inside do not resume on the caller's synchronization context. Migration is off and
        // change events are on.
        return Task.Run(async () => await ConnectAsync(dbPath, false, default, true)).Result;
    }

    public void Disconnect() 
        => DisconnectInternal(true);

    private void DisconnectInternal(bool raiseClosedEvent)
    {
        // Captured before any teardown, so the closed event fires only when a connection was
        // actually open.
        bool closeEventRequired = _connected;

        try
        {
            if (_connection != null)
            {
                if (_connection.State != System.Data.ConnectionState.Closed)
                {
                    _connection.Close();
                }

                _connection.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error closing SQLite connection");
        }
        finally
        {
            // Puts an unopened connection object in place even if Close or Dispose threw.
            _connection = new SQLiteConnection();
        }

        // Only an instance that actually opened the lock file may delete it. If the FileStream
        // constructor failed because another process holds the lock, _lockFile stays null and that
        // process's lock file is left alone.
        var hadLockFile = _lockFile is not null;
        try
        {
            _lockFile?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error closing lock file");
        }
        finally
        {
            _lockFile = null;
        }

        try
        {
            if (hadLockFile && !string.IsNullOrWhiteSpace(_lockPath) && File.Exists(_lockPath))
            {
                File.Delete(_lockPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The database file is already closed at this point, delete only the stale lock file.

            _logger.LogWarning("Could not delete the database lock file {FilePath}: {ErrorMessage}",
                _lockPath, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete the database lock file {FilePath}", _lockPath);
        }
        finally
        {
            _lockPath = null;
        }

        // Connection state is cleared only after the connection and the lock file are released;
        // failures during release are logged, so _connected still ends up false.
        _connected = false;
        _connectionString = string.Empty;
        _path = string.Empty;

        // Callers pass false when they raise the closed event themselves, as ConnectAsync's error
        // paths do.
        if(raiseClosedEvent && closeEventRequired)
            RaiseDatabaseClosedEvent();
    }

    private void UpdatePathAndSettings(string dbPath)
    {
        // Also pushes the path to the workspace updater; this runs only on a successful connect
        // that raises change events.
        _path = dbPath;
        _workspacePathUpdater.UpdateWorkspacePath(dbPath);
    }

    public Error TryConnect(string dbPath)
    {
        try
        {
            _logger.LogInformation("Connecting to database {Path}", dbPath);
            // Connect already turns open failures into Error results; this catch covers anything
            // that still escapes, for example an exception thrown by a closed-event handler during
            // the disconnect step.
            return Connect(dbPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to database {Path}", dbPath);
            return Error.Failure(ex, "Failed to connect to database");
        }
    }


    public void Close() 
        => DisconnectInternal(true);
    public void CreateDatabase(string path, bool ignoreIfExist = false, CancellationToken ct = default)
    {
        // Throws when the file exists unless ignoreIfExist is set; when it is set,
        // SQLiteConnection.CreateFile still runs on the existing path.
        if (File.Exists(path) && !ignoreIfExist)
        {
            throw new DatabaseExistsException();
        }

        SQLiteConnection.CreateFile(path);
    }

    public async Task<Error> ConnectAsync(string dbPath, bool migrate = false, CancellationToken ct = default, bool raiseChangedEvent = true)
    {
        // A previous connection is closed first; the closed event is raised only when change
        // events are wanted and a connection was open.
        DisconnectInternal(raiseChangedEvent);

        try
        {
            // A missing file is reported rather than created, so CreateDatabase has to run first
            // for a new database.
            if (!File.Exists(dbPath))
            {
                return Error.Failure("Database does not exist");
            }

            // Foreign keys are switched on in the connection string because SQLite leaves them off
            // by default on each connection.
            _connectionString = 
                "Data Source=" + dbPath + ";" +
                "Version=3;" +
                "foreign keys=true;";
            _lockPath = dbPath + ".lock";
            // Opened before the SQLite connection. FileShare.None makes this throw an IOException
            // in any second process opening the same path, and the IOException handler below
            // reports that as a locked database.
            _lockFile = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _connection = new SQLiteConnection(_connectionString);
            
            await _connection.OpenAsync(ct);

            // Tables and migrations run before _connected is set and before any change event is
            // raised.
            await InitializeAsync(migrate, ct);

            // Read after initialisation, so it reflects a version written by first-time setup or
            // by a migration.
            Version = await GetDatabaseVersionAsync();

            _connected = true;

            // With raiseChangedEvent false the connection is open, but _path stays empty, the
            // workspace path is not updated and no subscriber is told.
            if (raiseChangedEvent)
            {
                UpdatePathAndSettings(dbPath);
                RaiseDatabaseChangedEvent();
                await NotifyAllAsync(ct);
            }

        }
        catch (IOException e)
        {
            // Disconnects without the event and then raises it explicitly, so the closed event
            // fires even when no previous connection was open.
            DisconnectInternal(false);
            _connected = false;
            RaiseDatabaseClosedEvent();

            // ERROR_SHARING_VIOLATION (32) / ERROR_LOCK_VIOLATION (33): another process (or a leftover instance)
            // still holds a lock on the database file.
            var sqliteError = Marshal.GetHRForException(e) & 0xFFFF;
            // The low 16 bits of the HRESULT carry the Win32 error code; for example, HRESULT
            // 0x80070020 masked with 0xFFFF gives 32, which is reported as a locked database.
            if (sqliteError is 32 or 33)
            {
                _logger.LogDebug("Opening database {Path} failed: another process holds its lock", dbPath);
                return Error.Failure("Database is locked, please close any other application instance and try again.");
            }

            _logger.LogDebug("Opening database {Path} failed with an I/O error", dbPath);
            return Error.Failure(e, "Unknown error occured while opening file:");
        }
        catch(Exception ex)
        {
            _logger.LogDebug("Opening database {Path} failed", dbPath);
            DisconnectInternal(false);
            _connected = false;
            RaiseDatabaseClosedEvent();

            return Error.Failure(ex, "Unknown error occured while opening file:");
        }

        return Error.None();
    }

    public async Task<Error> TryConnectAsync(string dbPath, bool migrate, CancellationToken ct = default)
    {
        try
        {
            // Also catches what ConnectAsync lets escape, such as an exception thrown from a
            // closed-event handler before its try block.
            return await ConnectAsync(dbPath, migrate, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error connecting to database {Path}", dbPath);
            return Error.Failure(ex, "Failed to open database " + dbPath);
        }
    }

    public bool NeedsBreakingChange()
    {
        // Reads from the open connection, so the service must already be connected.
        var dbVersion = GetDatabaseVersion();
        return HasBreakingMigration(dbVersion);                
    }

    public async Task<bool> NeedsBreakingChangeAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        // A separate short-lived connection, opened without the foreign-key option and without a
        // lock file, so a database can be checked before connecting to it.
        using var connection = new SQLiteConnection($"Data Source={path};Version=3;");
        await connection.OpenAsync(ct);

        var dbVersion = await GetDatabaseVersionAsync(connection);

        // A stored version equal to 0.0 is treated as needing no breaking change.
        if (dbVersion == new DatabaseVersion(0, 0))
        {
            return false;
        }

        return HasBreakingMigration(dbVersion);
    }

    public async Task<bool> RequiresMigrationAsync()
    {
        // Any difference counts, including a stored version newer than D's.
        return (await GetDatabaseVersionAsync())
            != D.GetVersion();
    }

    public Task RollbackTransactionAsync()
    {
        // Only resets the bookkeeping and frees the slot. Buffered table types are dropped, so a
        // rolled-back transaction notifies nobody. _transactionOwner keeps its old marker, which
        // CanJoinCurrentTransaction ignores because it checks _transactionInProgress first.
        _transactionInProgress = false;
        _transactionSource = string.Empty;
        _eventBuffer.Clear();
        _transactionSemaphore.Release();
        return Task.CompletedTask;
    }

    public void SubscribeToChanges<T>(string source, Action<bool> callback, SubscriptionPriority priority = SubscriptionPriority.Default)
    {
        // Subscriptions with the same priority and source share one EventHandlerList. AddHandler
        // combines delegates per table type, and Delegate.Combine rejects mixed delegate types, so
        // a key that already holds an Action<bool> for T cannot also take a plain Action for T.
        var key = new SubscriptionInfo(priority, source);
        if (!_changeSubscribers.TryGetValue(key, out var list))
        {
            _changeSubscribers[key] = new EventHandlerList();
            list = _changeSubscribers[key];
        }

        list.AddHandler(typeof(T), callback); 
    }

    public void SubscribeToChanges<T>(string source, Action callback, SubscriptionPriority priority = SubscriptionPriority.Default)
    {
        // Uses the same keying as the Action<bool> overload, so the two overloads share lists.
        var key = new SubscriptionInfo(priority, source);
        if (!_changeSubscribers.TryGetValue(key, out var list))
        {
            _changeSubscribers[key] = new EventHandlerList();
            list = _changeSubscribers[key];
        }

        list.AddHandler(typeof(T), callback);
    }

    public void UnsubscribeToChanges<T>(string source, Action callback)
    {
        // Searches every priority for the source, but only entries whose delegate for T is a plain
        // Action, so this overload never touches an Action<bool> subscription.
        foreach (var subscriber in _changeSubscribers
            .Where(kv => kv.Key.Source == source
                && kv.Value[typeof(T)] is Action)
            )
        {
            subscriber.Value.RemoveHandler(typeof(T), callback);
        }
    }

    public void UnsubscribeToChanges<T>(string source, Action<bool> callback)
    {
        // Mirror of the Action overload: only entries whose delegate for T is an Action<bool> are
        // changed.
        foreach (var subscriber in _changeSubscribers
            .Where(kv => kv.Key.Source == source
                && kv.Value[typeof(T)] is Action<bool>)
            )
        {
            subscriber.Value.RemoveHandler(typeof(T), callback);
        }
    }

    /// <summary>
    /// Creates a new Transaction object, must be disposed
    /// </summary>
    /// <param name="timeoutMs">timeout in milliseconds, -1 is none</param>
    /// <returns></returns>
    public ITransaction BeginTransaction(string source, int timeoutMs = -1)
    {
        // Only logs: the call still goes on to wait for the slot, which that same transaction
        // holds.
        if (_transactionInProgress && _transactionSource == source)
        {
            _logger.LogWarning(
                "Cannot begin a new transaction while one is in progress, even from the same source; use InTransaction instead");
        }

        // Mark the current flow as the transaction owner *before* contending for
        // the semaphore. The marker is inherited by flows forked while we hold the
        // slot (Task.Run, async continuations).
        var owner = MarkCurrentFlowAsTransactionOwner();

        // A timeout of -1 waits forever. Any other expiry throws before the bookkeeping changes,
        // although the flow marker has already been replaced.
        if (!_transactionSemaphore.Wait(timeoutMs))
        {
            throw new Exception("Transaction already in progress");
        }

        // The bookkeeping is written only after the slot is held, so it always describes the
        // single current transaction.
        _transactionInProgress = true;
        _transactionSource = source;
        _transactionOwner = owner;

        try
        {
            // If the SQLite transaction cannot start, the catch below undoes the bookkeeping and
            // releases the slot so later callers are not blocked.
            return new Types.Transaction(_connection!.BeginTransaction(), this, _loggerFactory?.CreateLogger<Types.Transaction>(), source);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Error while beginning transaction");
            _transactionInProgress = false;
            _transactionSource = string.Empty;
            _eventBuffer.Clear();
            _transactionSemaphore.Release();
            throw;
        }
    }

    public Task<ITransaction> BeginTransactionAsync(string source, CancellationToken ct = default)
    {
        // The marker is set here, in a non-async method, because an AsyncLocal value assigned
        // inside an async method is restored when that method returns to its caller. Setting it
        // before calling BeginTransactionCoreAsync keeps it visible in the caller's flow.
        var owner = MarkCurrentFlowAsTransactionOwner();
        return BeginTransactionCoreAsync(source, owner, ct);
    }

    private async Task<ITransaction> BeginTransactionCoreAsync(string source, object owner,
        CancellationToken ct)
    {
        if (_transactionInProgress && _transactionSource == source)
        {
            _logger.LogWarning(
                "Cannot begin a new transaction while one is in progress, even from the same source; use InTransaction instead");
        }

        // No timeout here: only cancellation of ct ends the wait, throwing
        // OperationCanceledException before any state changes.
        await _transactionSemaphore.WaitAsync(ct);

        _transactionInProgress = true;
        _transactionSource = source;
        _transactionOwner = owner;

        try
        {
            return new Types.Transaction(_connection!.BeginTransaction(), this, _loggerFactory?.CreateLogger<Types.Transaction>(), source);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while beginning transaction");
            _transactionInProgress = false;
            _transactionSource = string.Empty;
            _eventBuffer.Clear();
            _transactionSemaphore.Release();
            throw;
        }
    }

    /// <summary>
    /// Marks the current flow as being part of its own fresh, not-yet-owned
    /// transaction lineage and returns that owner marker. Because the marker is
    /// installed before the caller contends for the semaphore, any child flow
    /// forked from this point carries it and can tell the difference between
    /// flows nested inside the transaction body and concurrent siblings.
    /// </summary>
    private static object MarkCurrentFlowAsTransactionOwner()
    {
        var owner = new object();
        _transactionFlow.Value = owner;
        return owner;
    }

    /// <summary>
    /// Returns true only when the calling flow is genuinely nested inside the
    /// transaction that the matching <see cref="InTransaction"/> overloads are
    /// about to open - i.e. a transaction is already in progress for the same
    /// <paramref name="source"/> and the calling flow was forked from its body.
    /// Unrelated concurrent calls (different sources, other async continuations
    /// that don't carry the owner marker) get false and wait for the semaphore.
    /// </summary>
    private bool CanJoinCurrentTransaction(string source)
        => _transactionInProgress
        && _transactionSource == source
        && _transactionFlow.Value == _transactionOwner;

    /// <summary>
    /// Ends an transaction but does not commit to database. Note this ONLY removes
    /// the lock, not the actual transaction.
    /// </summary>
    public void EndTransaction()
    {
        // CurrentCount 0 means the slot is taken, so calling this when no transaction holds the
        // slot does nothing instead of releasing a slot nobody holds.
        if (_transactionSemaphore.CurrentCount == 0)
        {
            _transactionInProgress = false;
            _transactionSource = string.Empty;
            _eventBuffer.Clear();
            _transactionSemaphore.Release();
        }
    }

    public void InTransaction(string source, Action<IDatabaseService> function, int timeout = -1)
    {
        // A joined call runs inline and does not commit; the outer transaction decides commit or
        // rollback.
        if (CanJoinCurrentTransaction(source))
        {
            function(this);
            return;
        }

        // The timeout is passed to BeginTransaction, which throws if the slot is not free in time.
        using var t = BeginTransaction(source, timeout);
        function(this);
        t.Commit();
    }

    /// <summary>
    /// Invokes a task within a transaction.
    /// </summary>
    /// <param name="function"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task InTransactionAsync(string source, Func<IDatabaseService, Task> function, CancellationToken ct = default)
    {
        if (CanJoinCurrentTransaction(source))
        {
            _logger.LogTrace("Transaction from {Source} already in progress; running {Function} inside it", source, function.Method.Name);
            // Nested call from the calling flow while a transaction is already
            // in progress: join the outer transaction instead of re-acquiring the slot.
            await function(this);
            return;
        }

        // The ITransaction is disposed asynchronously on every exit, whether the body committed or
        // rolled back.
        await using var transaction = await BeginTransactionAsync(source, ct);
        try
        {
            await function(this);
            await transaction.CommitAsync(ct);
        }
        catch (Exception)
        {
            // Rollback gets CancellationToken.None so a cancelled ct cannot stop the undo; the
            // original exception is rethrown afterwards.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    public async Task<TResult> InTransactionAsync<TResult>(string source, Func<IDatabaseService, Task<TResult>> function, CancellationToken ct = default)
    {
        if (CanJoinCurrentTransaction(source))
        {
            // Returns the function's result without committing; the enclosing transaction decides
            // the outcome.
            return await function(this);
        }

        using var transaction = await BeginTransactionAsync(source, ct);
        try
        {
            var result = await function(this);
            await transaction.CommitAsync(ct);
            return result;
        }
        catch (Exception)
        {
            await transaction.RollbackAsync(default);
            throw;
        }
    }

    /// <summary>
    /// Commits a the changes and finishes a transaction
    /// </summary>
    /// <param name="timeoutMs"></param>
    public void CommitTransaction(int timeoutMs = -1)
    {
        // Both fields empty means there is nothing to commit, as after an earlier commit or
        // rollback, so the slot is not released a second time.
        if (!_transactionInProgress && _transactionSource == string.Empty)
        {
            _logger.LogWarning("Transaction already committed");
            return;
        }

        // Cleared before the loop because a write made while notifying would otherwise add to
        // _eventBuffer during its enumeration, which throws; such writes now notify directly.
        _transactionInProgress = false;

        try
        {
            foreach (var type in _eventBuffer)
            {
                // Each buffered type is sent synchronously under the committing source, which
                // excludes that source's own subscribers, and each wait is bounded by timeoutMs.
                Notify(_transactionSource, type, false, timeoutMs);
            }
        }
        finally
        {
            // Runs even if a notification throws, so a failing subscriber cannot keep the slot.
            _transactionSource = string.Empty;
            _eventBuffer.Clear();

            _transactionSemaphore.Release();
        }
    }

    public async Task CommitTransactionAsync(CancellationToken ct = default)
    {
        if (!_transactionInProgress && _transactionSource == string.Empty)
        {
            _logger.LogWarning("Transaction already committed");
            return;
        }

        // As in CommitTransaction, writes made by subscribers during the notification loop are
        // notified directly instead of being buffered.
        _transactionInProgress = false;
        var source = _transactionSource;

        // Snapshot the buffered types before clearing, so the notifications are
        // reported against the source they were buffered under even if a new
        // transaction starts committing while this one is still notifying.
        var bufferedTypes = _eventBuffer.ToArray();
        _transactionSource = string.Empty;
        _eventBuffer.Clear();

        try
        {
            // The transaction lock is released in the finally block below, even if
            // a notification throws, so a failing subscriber cannot leave it held.
            foreach (var type in bufferedTypes)
            {
                // CancellationToken.None means the caller's token cannot cut short the
                // notifications of a committed transaction.
                await NotifyAsync(source, type, false, CancellationToken.None);
            }
        }
        finally
        {
            _transactionSemaphore.Release();
        }
    }

    public void RollbackTransaction()
    {
        _transactionInProgress = false;
        _transactionSource = string.Empty;
        _eventBuffer.Clear();
        _transactionSemaphore.Release();
    }

    public async Task RunWithDeferredChangeNotificationsAsync(Func<Task> work, CancellationToken ct = default)
    {
        // Incremented before the work runs, so every notification raised while it runs, from any
        // flow, is queued.
        Interlocked.Increment(ref _notificationDeferDepth);
        // The exception is held instead of propagating at once, so the depth is always decremented
        // and queued notifications still flush before it is rethrown.
        Exception? error = null;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // For example, with two nested scopes the inner decrement returns 1 and does nothing, and
        // the outer returns 0 and flushes everything queued by both.
        if (Interlocked.Decrement(ref _notificationDeferDepth) != 0)
        {
            //Still nested inside another deferral scope; the outermost one will flush.
        }
        else
        {
            List<(string source, Type type, bool changedDatabase)> pending;
            lock (_deferredNotificationsLock)
            {
                // Copied and cleared under the lock, so a scope that starts during the flush
                // queues into an empty list.
                pending = _deferredNotifications.ToList();
                _deferredNotifications.Clear();
            }

            foreach (var (source, type, changedDatabase) in pending)
            {
                // Dispatched in queue order with CancellationToken.None, so the caller's ct cannot
                // drop them.
                await NotifyAsync(source, type, changedDatabase, CancellationToken.None);
            }
        }

        if (error is not null)
        {
            // Rethrows the work's exception with its original stack trace, after the flush has
            // run.
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }


    /// <summary>
    /// Commands run on the shared connection; callers take any table lock themselves.
    /// </summary>
    public SQLiteCommand CreateCommand() => _connection!.CreateCommand();

    /// <summary>
    /// Opens a readable <see cref="Stream"/> over the BLOB stored in
    /// <paramref name="column"/> (of table <typeparamref name="TTable"/>) at
    /// row <paramref name="rowId"/>, without materializing it as a single
    /// byte[].
    /// </summary>
    public async Task<Stream> OpenBlobReadAsync<TTable>(Expression<Func<TTable, byte[]?>> column, long rowId, CancellationToken ct = default)
    {
        // Only a direct member access such as x => x.Data is accepted; any other lambda body is
        // rejected.
        if (column.Body is not MemberExpression member)
        {
            throw new ArgumentException("The column must be a property of the table.", nameof(column));
        }

        var tableLock = _tableLocks[typeof(TTable)];
        var tableName = typeof(TTable).TableName();
        var columnName = member.Member.ColumnName();

        // The table lock is held only while the blob is probed; the stream receives the lock and
        // the open delegate, and this method releases the lock again before returning.
        await tableLock.WaitAsync(ct);

        Func<SQLiteBlob> openBlob = () => SQLiteBlob.Create(_connection!, "main", tableName, columnName, rowId, true);

        try
        {
            // The probe opens the blob read-only in the main schema just to read its length and is
            // then disposed; the stream receives the delegate, not the probe. A row id that does
            // not exist makes SQLiteBlob.Create throw here, and the finally still releases the
            // lock.
            using var probe = openBlob();
            return new SQLiteBlobReadStream(openBlob, probe.GetCount(), tableLock);
        }
        finally
        {
            tableLock.Release();
        }
    }

    /// <summary>
    /// Acquires the lock of <typeparamref name="TTable"/> exclusively for the
    /// lifetime of the returned handle.
    /// </summary>
    public async Task<IDisposable> LockTableAsync<TTable>(CancellationToken ct = default)
    {
        var tableLock = _tableLocks[typeof(TTable)];
        await tableLock.WaitAsync(ct).ConfigureAwait(false);
        // The lock stays taken until the returned handle is disposed; until then every other
        // statement on that table waits.
        return new DisposableAction(() => tableLock.Release());
    }

    public TracedSemaphoreSlim GetDbLock(Type tableType) => _tableLocks[tableType];

    /// <summary>
    /// Waits for a table's lock; a timeout throws instead of running the statement unlocked.
    /// </summary>
    private void WaitTableLock(Type tableType, int timeoutMs)
    {
        // With -1 it waits indefinitely; with 500 it throws DatabaseTimeoutException after half a
        // second, before the statement runs, so no lock is held and none needs releasing.
        if (!_tableLocks[tableType].Wait(timeoutMs))
        {
            throw new DatabaseTimeoutException();
        }
    }

    private void NotifyAll(int timeoutMs = -1)
    {
        // Runs after connecting or migrating; changedDatabase true tells Action<bool> subscribers
        // that the whole database changed, not just one table.
        foreach (var tableType in _tables)
        {
            Notify(DatabaseTransactionSource, tableType, true, timeoutMs);
        }
    }

    private async Task NotifyAllAsync(CancellationToken ct = default)
    {
        foreach (var tableType in _tables)
        {
            await NotifyAsync(DatabaseTransactionSource, tableType, true, ct);
        }
    }

    /// <summary>
    /// Notifies observers of a change, each observer is notified based on its priority.
    /// </summary>
    /// <returns></returns>
    private async Task NotifyAsync(string source, Type type, bool changedDatabase = false, CancellationToken ct = default)
    {
        // While any deferral scope is open, the notification is queued once per distinct tuple and
        // nothing is dispatched.
        if (Volatile.Read(ref _notificationDeferDepth) > 0)
        {
            lock (_deferredNotificationsLock)
            {
                var entry = (source, type, changedDatabase);
                if (!_deferredNotifications.Contains(entry))
                {
                    _deferredNotifications.Add(entry);
                }
            }

            return;
        }

        // Subscribers registered under the same source as the change are skipped, so a component
        // does not hear about its own writes; groups run in ascending priority order.
        var grouped = _changeSubscribers
                    .Where(kv => kv.Key.Source != source)
                    .GroupBy(kv => kv.Key.Priority)
                    .OrderBy(g => g.Key);

        foreach (var group in grouped)
        {
            var tasks = new List<Task>();

            foreach (var (_, handlers) in group)
            {
                // The EventHandlerList indexer yields null when no callback is registered for this
                // table type.
                var del = handlers[type];
                if (del is not null)
                {
                    foreach (var d in del.GetInvocationList())
                    {
                        // Checked before each delegate, so a cancelled token stops dispatch
                        // between callbacks and throws out of NotifyAsync.
                        ct.ThrowIfCancellationRequested();

                        // Action<bool> receives changedDatabase and a plain Action ignores it;
                        // failures are logged and not propagated, so one subscriber cannot stop
                        // the others.
                        if (d is Action<bool> boolAction)
                            tasks.Add(Task.Run(() =>
                            {
                                try
                                {
                                    boolAction(changedDatabase);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Database change subscriber failed");
                                }
                            }, ct));
                        else if (d is Action action)
                            tasks.Add(Task.Run(() =>
                            {
                                try
                                {
                                    action();
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Database change subscriber failed");
                                }
                            }, ct));
                    }
                }
            }

            // All callbacks of one priority run concurrently on the thread pool, and the next
            // priority starts only after they finish. Each callback catches its own exceptions, so
            // WhenAll faults only through cancellation.
            await Task.WhenAll(tasks);
        }
    }

    private void Notify(string source, Type type, bool changedDatabase = false, int timeoutMs = -1)
    {
        // A timeout of -1 creates a token that never cancels. With timeoutMs 500 the wait returns
        // after 500 ms and the token cancels at the same time, so callbacks not yet started are
        // skipped while those already running continue in the background.
        var cts = new CancellationTokenSource(timeoutMs); // auto-cancel after timeoutMs
        Task.Run(() => NotifyAsync(source, type, changedDatabase, cts.Token)).Wait(timeoutMs);
    }

    private SQLiteCommand GetDatabaseVersionCommand(SQLiteConnection? connection)
    {
        var command = connection!.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        return command;
    }

    private SQLiteCommand SetDatabaseVersionCommand(DatabaseVersion version)
    {
        var command = _connection!.CreateCommand();
        command.CommandText = $"PRAGMA user_version = {version.ToUserVersion()}";
        return command;
    }

    public DatabaseVersion GetDatabaseVersion(SQLiteConnection? connection = null)
    {
        // Passing a connection lets NeedsBreakingChangeAsync read a file other than the connected
        // one.
        var command = GetDatabaseVersionCommand(connection is not null ? connection : _connection!);
        // A NULL result is read as version 0.
        var version = (long?)command.ExecuteScalar() ?? 0;
        return new DatabaseVersion(version);
    }

    public async Task<DatabaseVersion> GetDatabaseVersionAsync(SQLiteConnection? connection = null)
    {
        var command = GetDatabaseVersionCommand(connection is not null ? connection : _connection!);
        var version = (long?)await command.ExecuteScalarAsync() ?? 0;
        return new DatabaseVersion(version);
    }

    public bool SetDatabaseVersion(DatabaseVersion version)
    {
        var command = SetDatabaseVersionCommand(version);
        // A PRAGMA assignment reports no affected rows, so its result does not decide success.
        command.ExecuteNonQuery();
        Version = version;
        return true;
    }

    public async Task<bool> SetDatabaseVersionAsync(DatabaseVersion version)
    {
        var command = SetDatabaseVersionCommand(version);
        await command.ExecuteNonQueryAsync();
        Version = version;
        return true;    
    }

    private SQLiteCommand GenerateInsertCommand<T>(T model)
    {
        // Disposes the command if any later step throws; on success the caller owns it.
        SQLiteCommand? cmd = null;
        try
        {
            Type type = typeof(T);
            // The table name comes from TableAttribute or the type name here, not from the
            // TableName extension used by the other builders.
            var table = type.GetCustomAttribute<TableAttribute>();
            string tableName = table?.Name ?? type.Name;

            // Properties are read from T, the static type, not from the runtime type of model.
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => !p.ShouldIgnoreOnInsert())
                .ToList();

            // For a type whose remaining properties are Name and Size this yields INSERT INTO T
            // (Name, Size) VALUES (@Name, @Size), using each property's mapped column name.
            string columns = string.Join(", ", properties.Select(p => p.ColumnName()));
            string parameters = string.Join(", ", properties.Select(p => "@" + p.ColumnName()));

            cmd = _connection!.CreateCommand();
            cmd.CommandText = $"INSERT INTO {tableName} ({columns}) VALUES ({parameters})";

            foreach (var prop in properties)
            {
                // SQLiteTypeConverts.ToSQLite can throw for a value it cannot convert, before the
                // command ever runs.
                cmd.Parameters.AddWithValue("@" + prop.ColumnName(), SQLiteTypeConverts.ToSQLite(model, prop));
            }

            return cmd;
        }
        catch
        {
            cmd?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the same SQL as the model overload but binds no values, so one command can be reused
    /// for many rows.
    /// </summary>
    private SQLiteCommand GenerateInsertCommand<T>()
    {
        SQLiteCommand? cmd = null;
        try
        {
            Type type = typeof(T);
            var table = type.GetCustomAttribute<TableAttribute>();
            string tableName = table?.Name ?? type.Name;

            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => !p.ShouldIgnoreOnInsert())
                .ToList();

            string columns = string.Join(", ", properties.Select(p => p.ColumnName()));
            string parameters = string.Join(", ", properties.Select(p => "@" + p.ColumnName()));

            cmd = _connection!.CreateCommand();
            cmd.CommandText = $"INSERT INTO {tableName} ({columns}) VALUES ({parameters})";

            return cmd;
        }
        catch
        {
            cmd?.Dispose();
            throw;
        }
    }

    public bool Insert<T>(T model, int timeoutMs = -1)
    {
        using var cmd = GenerateInsertCommand(model);
        int rowsUpdate = 0;
        // A timeout throws before the statement runs; once the lock is held, the finally block
        // releases it even if the insert fails.
        WaitTableLock(model.GetType(), timeoutMs);
        try
        {
            rowsUpdate = cmd.ExecuteNonQuery();
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            // Unlike the async overloads, this path records or sends the notification whatever the
            // row count, also when the insert threw.
            if (_transactionInProgress)
                _eventBuffer.Add(typeof(T));
            else
                Notify(_transactionSource, typeof(T));
        }
        return rowsUpdate > 0;
    }

    public async Task<int> InsertAsync<T>(IEnumerable<T> models, CancellationToken ct = default)
    {
        int rowsUpdate = 0;

        // The lock is held for the whole batch, so no other statement on this table interleaves
        // with the rows.
        await _tableLocks[typeof(T)].WaitAsync(ct);
        try
        {
            using var cmd = GenerateInsertCommand<T>();

            _logger.LogTrace("Inserting into {TableName}: {Command}", typeof(T).TableName(), cmd.CommandText);

            var properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => !p.ShouldIgnoreOnInsert())
                .ToArray();

            var parameters = new SQLiteParameter[properties.Length];
            // Parameters are created once with null values and only their Value is replaced per
            // row, so the SQL text is built once.
            for (int i = 0; i < properties.Length; i++)
                parameters[i] = cmd.Parameters.AddWithValue("@" + properties[i].ColumnName(), null);

            var executed = 0;
            foreach (var model in models)
            {
                // The mask is zero when executed is 0, 256, 512 and so on, so cancellation is
                // checked before rows 1, 257, 513; a cancel mid-batch leaves earlier rows inserted
                // unless an enclosing transaction is rolled back.
                if ((executed++ & 0xFF) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }

                for (int i = 0; i < properties.Length; i++)
                    parameters[i].Value = SQLiteTypeConverts.ToSQLite(model, properties[i]);

                // An empty sequence runs no statement and returns 0, which also suppresses the
                // notification.
                rowsUpdate += cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // Covers both SQLite failures and type conversion failures in
            // SQLiteTypeConverts.ToSQLite.
            _logger.LogError(ex, "Failed to insert into table {TableName}", typeof(T).TableName());
            throw;
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            // Only a write that touched rows is notified or buffered.
            if (rowsUpdate > 0)
            {
                if (_transactionInProgress)
                    _eventBuffer.Add(typeof(T));
                else
                    await NotifyAsync(_transactionSource, typeof(T), false, ct);
            }
        }

        return rowsUpdate;
    }

    public async Task<bool> InsertAsync<T>(T model, CancellationToken ct = default)
    {
        int rowsUpdate = 0;

        using var cmd = GenerateInsertCommand(model);

        await _tableLocks[model.GetType()].WaitAsync(ct);
        try
        {
            _logger.LogTrace("Inserting into {TableName}: {Command}", typeof(T).TableName(), cmd.CommandText);

            rowsUpdate = await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            // Covers both SQLite failures and type conversion failures in
            // SQLiteTypeConverts.ToSQLite.
            _logger.LogError(ex, "Failed to insert into table {TableName}", typeof(T).TableName());
            throw;
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            if (rowsUpdate > 0)
            {
                if (_transactionInProgress)
                    _eventBuffer.Add(typeof(T));
                else
                    await NotifyAsync(_transactionSource, typeof(T), false, ct);
            }
        }
        return rowsUpdate > 0;
    }

    /// <summary>
    /// Inserts a row and returns the SQLite rowid assigned to it.
    /// </summary>
    /// <returns>The rowid of the inserted row, or -1 if no row was inserted.</returns>
    public async Task<long> InsertAndReturnRowIdAsync<T>(T model, CancellationToken ct = default)
    {
        int rowsUpdate = 0;

        using var cmd = GenerateInsertCommand(model);

        await _tableLocks[typeof(T)].WaitAsync(ct);
        try
        {
            _logger.LogTrace("Inserting into {TableName}: {Command}", typeof(T).TableName(), cmd.CommandText);

            rowsUpdate = await cmd.ExecuteNonQueryAsync(ct);
            // The row id is read inside the try, before the finally releases the table lock, so no
            // other insert on this table runs in between.
            if (rowsUpdate == 1)
            {
                return _connection!.LastInsertRowId;
            }
        }
        catch (Exception ex)
        {
            // Covers both SQLite failures and type conversion failures in
            // SQLiteTypeConverts.ToSQLite.
            _logger.LogError(ex, "Failed to insert into table {TableName}", typeof(T).TableName());
            throw;
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            if (rowsUpdate > 0)
            {
                if (_transactionInProgress)
                    _eventBuffer.Add(typeof(T));
                else
                    await NotifyAsync(_transactionSource, typeof(T), false, ct);
            }
        }

        // Reached only when no row was inserted, since an exception is rethrown.
        return -1;
    }

    /// <summary>
    /// Keeps every public property, including ones that inserts ignore, and binds raw property
    /// values with null turned into DBNull instead of using SQLiteTypeConverts.
    /// </summary>
    private SQLiteCommand GenerateInsertOrReplaceCommand<T>(T model)
    {
        SQLiteCommand? cmd = null;
        try
        {
            Type type = typeof(T);
            var table = type.GetCustomAttribute<TableAttribute>();
            string tableName = table?.Name ?? type.Name;

            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            string columns = string.Join(", ", properties.Select(p => p.ColumnName()));
            string parameters = string.Join(", ", properties.Select(p => "@" + p.ColumnName()));

            cmd = _connection!.CreateCommand();
            cmd.CommandText = $"INSERT OR REPLACE INTO {tableName} ({columns}) VALUES ({parameters})";

            foreach (var prop in properties)
            {
                cmd.Parameters.AddWithValue("@" + prop.ColumnName(), prop.GetValue(model) ?? DBNull.Value);
            }

            return cmd;
        }
        catch
        {
            cmd?.Dispose();
            throw;
        }
    }

    public bool InsertOrReplace<T>(T model, int timeoutMs = -1)
    {
        // The command text and parameters come from Commands.Generator, not from the private
        // builder above.
        using var cmd = TEMImage.Shared.Database.Commands.Generator.GenerateInsertOrReplaceCommand(model, _connection!);
        int rowsUpdate = 0;
        WaitTableLock(typeof(T), timeoutMs);
        try
        {
            rowsUpdate = cmd.ExecuteNonQuery();
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            // As with Insert, the change is recorded or sent whatever the row count.
            if (_transactionInProgress)
                _eventBuffer.Add(typeof(T));
            else
                Notify(_transactionSource, typeof(T));
        }
        return rowsUpdate > 0;
    }


    public async Task<long> InsertOrReplaceAsync<T>(T model, CancellationToken ct = default)
    {
        using var cmd = TEMImage.Shared.Database.Commands.Generator.GenerateInsertOrReplaceCommand(model, _connection!);

        int rowsUpdate = 0;

        await _tableLocks[typeof(T)].WaitAsync(ct);
        try
        {
            rowsUpdate = await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            if (_transactionInProgress)
                _eventBuffer.Add(typeof(T));
            else
                await NotifyAsync(_transactionSource, typeof(T), false, ct);
        }
        // Returns the affected row count, widened to long.
        return rowsUpdate;
    }

    private SQLiteCommand GenerateUpdateCommand<T>(Expression<Func<T, bool>> predicate, object updates)
    {
        SQLiteCommand? cmd = null;
        try
        {
            var translator = new SQLiteExpressionTranslator();
            // SQLiteExpressionTranslator turns the predicate body into the WHERE text; what it can
            // translate decides which predicates work.
            var whereClause = translator.Translate(predicate.Body);

            Type type = typeof(T);
            string tableName = type.TableName();

            // updates is typically an anonymous object whose property names must match properties
            // of T; new { Name = "a" } gives SET Name = @Name, with T's mapped column name on the
            // left and the update property's name for the parameter.
            var updatesProps = updates.GetType().GetProperties();
            var setClauses = new List<string>();

            foreach (var up in updatesProps)
            {
                var prop = type.GetProperty(up.Name);
                // An unknown name fails before any SQL runs.
                if (prop == null)
                    throw new Exception($"No property in type {type.Name} named {up.Name}");

                setClauses.Add($"{prop.ColumnName()} = @{up.ColumnName()}");
            }

            string setClause = string.Join(", ", setClauses);

            cmd = _connection!.CreateCommand();
            cmd.CommandText = $"UPDATE {tableName} SET {setClause} WHERE {whereClause};";

            foreach (var up in updatesProps)
            {
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "@" + up.ColumnName(),
                    Value = SQLiteTypeConverts.ToSQLite(updates, up),
                    DbType = SQLiteTypeConverts.ToDbType(up.PropertyType)
                });
            }

            return cmd;
        }
        catch
        {
            cmd?.Dispose();
            throw;
        }
    }

    public int Update<T>(Expression<Func<T, bool>> predicate, object updates, int timeoutMs)
    {
        using var cmd = GenerateUpdateCommand<T>(predicate, updates);

        int rowsUpdate = 0;
        // This overload has no default timeout, so callers choose between -1 and a bounded wait.
        WaitTableLock(typeof(T), timeoutMs);
        try
        {
            rowsUpdate = cmd.ExecuteNonQuery();
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            if (_transactionInProgress)
                _eventBuffer.Add(typeof(T));
            else
                Notify(_transactionSource, typeof(T));
        }
        return rowsUpdate;
    }

    public async Task<int> UpdateAsync<T>(Expression<Func<T, bool>> predicate, object updates, CancellationToken ct = default)
    {
        using var cmd = GenerateUpdateCommand(predicate, updates);

        int rowsUpdate = 0;

        await _tableLocks[typeof(T)].WaitAsync(ct);
        try
        {
            rowsUpdate = await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            if (_transactionInProgress)
                _eventBuffer.Add(typeof(T));
            else
                await NotifyAsync(_transactionSource, typeof(T), false, ct);
        }
        return rowsUpdate;
    }

    public async Task<int> UpdateManyByKeyAsync<T>(
        string keyColumn,
        IReadOnlyList<string> valueColumns,
        IEnumerable<object?[]> rows,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyColumn);
        ArgumentNullException.ThrowIfNull(valueColumns);
        ArgumentNullException.ThrowIfNull(rows);

        if (valueColumns.Count == 0)
        {
            throw new ArgumentException("At least one column to update is required.", nameof(valueColumns));
        }

        var type = typeof(T);
        var tableName = type.TableName();

        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

        // Matches either the C# property name or the mapped column name, so callers may pass
        // either; an unknown column throws before the table lock is taken.
        PropertyInfo FindProperty(string column) =>
            properties.FirstOrDefault(property => property.Name == column || property.ColumnName() == column)
            ?? throw new ArgumentException(
                $"Column '{column}' does not map to a public property on {type.Name}.",
                nameof(valueColumns));

        var keyProperty = FindProperty(keyColumn);
        var valueProperties = valueColumns.Select(FindProperty).ToArray();

        // For valueColumns ["A", "B"] this produces "A = @v0, B = @v1", using the mapped column
        // names. Each row is then [key, a, b].
        var setClause = string.Join(", ",
            valueProperties.Select((property, i) => $"{property.ColumnName()} = @v{i}"));

        int rowsUpdate = 0;

        await _tableLocks[type].WaitAsync(ct);
        try
        {
            using var cmd = _connection!.CreateCommand();
            // With keyColumn Id and valueColumns [A, B] the statement ends in WHERE Id = @key, and
            // the row [7, x, y] binds @key to 7, @v0 to x and @v1 to y.
            cmd.CommandText = $"UPDATE {tableName} SET {setClause} WHERE {keyProperty.ColumnName()} = @key";

            var keyParameter = new SQLiteParameter("@key");
            cmd.Parameters.Add(keyParameter);

            var valueParameters = new SQLiteParameter[valueColumns.Count];
            for (var i = 0; i < valueColumns.Count; i++)
            {
                valueParameters[i] = new SQLiteParameter($"@v{i}");
                cmd.Parameters.Add(valueParameters[i]);
            }

            var executed = 0;
            foreach (var row in rows)
            {
                if ((executed++ & 0xFF) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }

                // A row of the wrong length throws mid-loop; rows already executed stay updated
                // unless an enclosing transaction is rolled back.
                if (row.Length != valueColumns.Count + 1)
                {
                    throw new ArgumentException(
                        $"Each row must hold the key followed by {valueColumns.Count} value(s); got {row.Length} entries.",
                        nameof(rows));
                }

                // Values are converted according to the target property's type, and a null result
                // is bound as DBNull.
                keyParameter.Value = SQLiteTypeConverts.ToSQLite(keyProperty.PropertyType, row[0]) ?? DBNull.Value;

                for (var i = 0; i < valueParameters.Length; i++)
                {
                    valueParameters[i].Value = SQLiteTypeConverts.ToSQLite(valueProperties[i].PropertyType, row[i + 1]) ?? DBNull.Value;
                }

                // Every row runs the same statement; a key that matches nothing adds 0.
                rowsUpdate += cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // Logged here because it runs its command without a transaction and
            // is therefore awaited directly by table callers, where the returned
            // faulted task is easy to drop on the floor.
            _logger.LogError(ex, "Failed to bulk-update table {TableName}", tableName);
            throw;
        }
        finally
        {
            _tableLocks[type].Release();

            if (rowsUpdate > 0)
            {
                if (_transactionInProgress)
                    _eventBuffer.Add(type);
                else
                    await NotifyAsync(_transactionSource, type, false, ct);
            }
        }

        return rowsUpdate;
    }

    private SQLiteCommand GenerateUpdateCommand<T>(T model)
    {
        SQLiteCommand? cmd = null;
        try
        {
            Type type = typeof(T);
            string tableName = type.TableName();

            // The first property whose ColumnAttribute sets PrimaryKey is taken as the key; only
            // that one property goes into the WHERE clause.
            var primaryKey = type.GetProperties().FirstOrDefault(p =>
                p.GetCustomAttribute<ColumnAttribute>()?.PrimaryKey == true);

            if (primaryKey == null)
                throw new InvalidOperationException("No primary key defined for " + type.Name);

            object pkValue = primaryKey.GetValue(model)!;
            if (pkValue == null)
                throw new InvalidOperationException("Primary key value cannot be null");

            cmd = _connection!.CreateCommand();

            // The SET list leaves out the key, insert-ignored properties and any that
            // PropertyInTable rejects at the current Version, such as a column whose FromVersion
            // is later than Version.
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p != primaryKey && !p.ShouldIgnoreOnInsert() && PropertyInTable(p))
                .ToArray();

            var setClauses = properties.Select(p => $"{p.ColumnName()} = @{p.ColumnName()}");
            string setClause = string.Join(", ", setClauses);

            // For key Id and remaining columns Name and Size this gives UPDATE T SET Name = @Name,
            // Size = @Size WHERE Id = @id.
            cmd.CommandText = $"UPDATE {tableName} SET {setClause} WHERE {primaryKey.ColumnName()} = @id";
            cmd.Parameters.AddWithValue("@id", SQLiteTypeConverts.ToSQLite(model, primaryKey));

            foreach (var prop in properties)
            {
                cmd.Parameters.AddWithValue("@" + prop.ColumnName(), SQLiteTypeConverts.ToSQLite(model, prop));
            }

            return cmd;
        }
        catch
        {
            cmd?.Dispose();
            throw;
        }
    }

    public bool Update<T>(T model, int timeoutMs)
    {
        using var cmd = GenerateUpdateCommand(model);
        int rowsUpdate = 0;

        WaitTableLock(typeof(T), timeoutMs);
        try
        {
            rowsUpdate = cmd.ExecuteNonQuery();
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            if (_transactionInProgress)
                _eventBuffer.Add(typeof(T));
            else
                Notify(_transactionSource, typeof(T));
        }
        return rowsUpdate > 0; ;
    }

    public async Task<bool> UpdateAsync<T>(T model, CancellationToken ct = default)
    {
        using var cmd = GenerateUpdateCommand(model);
        int rowsUpdate = 0;

        await _tableLocks[typeof(T)].WaitAsync(ct);
        try
        {
            rowsUpdate = await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            if (_transactionInProgress)
                _eventBuffer.Add(typeof(T));
            else
                await NotifyAsync(_transactionSource, typeof(T), false, ct);
        }
        return rowsUpdate > 0; 
    }

    private SQLiteCommand GenerateDeleteCommand<T>(T model)
    {
        SQLiteCommand? command = null;
        try
        {
            Type type = typeof(T);
            string tableName = type.TableName();

            var primaryKey = type.GetProperties().FirstOrDefault(p =>
                p.GetCustomAttribute<ColumnAttribute>()?.PrimaryKey == true);

            if (primaryKey == null)
                throw new InvalidOperationException("No primary key defined for " + type.Name);

            // The key value is bound exactly as read from the property, without
            // SQLiteTypeConverts, unlike the update builder.
            object pkValue = primaryKey.GetValue(model)!;
            if (pkValue == null)
                throw new InvalidOperationException("Primary key value cannot be null");

            command = _connection!.CreateCommand();

            command.CommandText = $"DELETE FROM {tableName} WHERE {primaryKey.ColumnName()} = @id";
            command.Parameters.AddWithValue("@id", pkValue!);

            return command;
        }
        catch
        {
            command?.Dispose();
            throw;
        }
    }

    public bool Delete<T>(T model, int timeoutMs = -1)
    {
        using var cmd = GenerateDeleteCommand(model);
        int rowsUpdate = 0;
        WaitTableLock(typeof(T), timeoutMs);
        try
        {
            rowsUpdate = cmd.ExecuteNonQuery();
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            if (_transactionInProgress)
                _eventBuffer.Add(typeof(T));
            else
                Notify(_transactionSource, typeof(T));
        }
        return rowsUpdate > 0;
    }

    public async Task<bool> DeleteAsync<T>(T model, CancellationToken ct = default)
    {
        // Disposed in the outer finally with DisposeAsync, which also covers a cancelled lock
        // wait.
        var cmd = GenerateDeleteCommand(model);
        try
        {
            int rowsUpdate = 0;

            await _tableLocks[typeof(T)].WaitAsync(ct);
            try
            {
                rowsUpdate = await cmd.ExecuteNonQueryAsync(ct);
            }
            finally
            {
                _tableLocks[typeof(T)].Release();

                if (_transactionInProgress)
                    _eventBuffer.Add(typeof(T));
                else
                    await NotifyAsync(_transactionSource, typeof(T), false, ct);
            }
            return rowsUpdate > 0;
        }
        finally
        {
            if (cmd != null)
                await cmd.DisposeAsync();
        }
    }

    private SQLiteCommand GenerateDeleteCommand<T>(Expression<Func<T, bool>> predicate)
    {
        SQLiteCommand? command = null;
        try
        {
            var translator = new SQLiteExpressionTranslator();
            var whereClause = translator.Translate(predicate.Body);
            string tableName = typeof(T).TableName();
            var query = $"DELETE FROM {tableName} WHERE {whereClause};";

            command = _connection!.CreateCommand();
            // A predicate that matches nothing deletes 0 rows, which also suppresses the
            // notification below.
            command.CommandText = query;
            return command;
        }
        catch
        {
            command?.Dispose();
            throw;
        }
    }

    public int Delete<T>(Expression<Func<T, bool>> predicate, int timeoutMs = -1)
    {
        using var cmd = GenerateDeleteCommand(predicate);
        int rowsUpdate = 0;
        WaitTableLock(typeof(T), timeoutMs);
        try
        {
            rowsUpdate = cmd.ExecuteNonQuery();
        }
        finally
        {
            _tableLocks[typeof(T)].Release();

            if (_transactionInProgress)
                _eventBuffer.Add(typeof(T));
            else
                Notify(_transactionSource, typeof(T));
        }
        return rowsUpdate;
    }

    public async Task<int> DeleteAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken ct = default)
    {
        using var cmd = GenerateDeleteCommand(predicate);
        int rowsUpdate = 0;

        var tableName = typeof(T).TableName();
        _logger.LogTrace("Deleting from {TableName}: {Command}", tableName, cmd.CommandText);

        // Lock wait, statement and notification are each timed and logged under the table name, so
        // slow contention and slow subscribers show up separately.
        var lockTiming = DatabaseMetrics.LockWait.Start();
        await _tableLocks[typeof(T)].WaitAsync(ct);
        lockTiming.Log(_logger, tableName);

        var deleteTiming = DatabaseMetrics.Delete.Start();
        try
        {
            rowsUpdate = await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _tableLocks[typeof(T)].Release();
            deleteTiming.Log(_logger, tableName);

            if (rowsUpdate > 0)
            {
                if (_transactionInProgress)
                    _eventBuffer.Add(typeof(T));
                else
                {
                    var notifyTiming = DatabaseMetrics.ChangeNotification.Start();
                    await NotifyAsync(_transactionSource, typeof(T), false, ct);
                    notifyTiming.Log(_logger, tableName);
                }
            }
        }
        return rowsUpdate;
    }


    private SQLiteCommand GenerateCreateTableCommand<T>()
    {
        SQLiteCommand? cmd = null;
        try
        {
            Type type = typeof(T);
            // The first sight of a type registers it and creates its semaphore; every other
            // statement method depends on this, and later calls reuse the existing entry.
            if (!_tables.Contains(type))
            {
                _tables.Add(type);
                _tableLocks.Add(type, SemaphoreFactory.CreateSemaphoreSlim(1, 1, _loggerFactory, type.TableName(), _dispatcher));
            }

            cmd = _connection!.CreateCommand();
            // Because the statements use IF NOT EXISTS, existing tables keep their columns and
            // only missing tables and indexes are created.
            cmd.CommandText = ToTableCommand<T>();
            return cmd;
        }
        catch
        {
            cmd?.Dispose();
            throw;
        }
    }

    private SQLiteCommand GenerateCreateTableCommand(Type tableType)
    {
        SQLiteCommand? cmd = null;
        try
        {
            if (!_tables.Contains(tableType))
            {
                _tables.Add(tableType);
                _tableLocks.Add(tableType, SemaphoreFactory.CreateSemaphoreSlim(1, 1, _loggerFactory, tableType.TableName(), _dispatcher));
            }

            cmd = _connection!.CreateCommand();
            cmd.CommandText = ToTableCommand(tableType);
            return cmd;
        }
        catch
        {
            cmd?.Dispose();
            throw;
        }
    }

    public void CreateTable<T>(int timeoutMs = -1)
    {
        using var cmd = GenerateCreateTableCommand<T>();
        WaitTableLock(typeof(T), timeoutMs);
        try
        {
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _tableLocks[typeof(T)].Release();
        }
    }

    public async Task CreateTableAsync<T>(CancellationToken ct = default)
    {
        var cmd = GenerateCreateTableCommand<T>();
        try
        {
            await _tableLocks[typeof(T)].WaitAsync(ct);
            try
            {
                await cmd.ExecuteNonQueryAsync(ct);
            }
            finally
            {
                _tableLocks[typeof(T)].Release();
            }
        }
        finally
        {
            cmd?.Dispose();
        }
    }

    public void CreateTable<T>(T model, int timeoutMs = -1)
    {
        // The model is not used; only its static type selects the table.
        CreateTable<T>(timeoutMs);
    }

    public async Task CreateTableAsync<T>(T model, CancellationToken ct = default)
    {
        await CreateTableAsync<T>(ct);
    }

    public async Task CreateTableAsync(Type tableType, CancellationToken ct = default)
    {
        var cmd = GenerateCreateTableCommand(tableType);
        try
        {
            await _tableLocks[tableType].WaitAsync(ct);
            try
            {
                await cmd.ExecuteNonQueryAsync(ct);
            }
            finally
            {
                _tableLocks[tableType].Release();
            }
        }
        finally
        {
            cmd?.Dispose();
        }
    }

    public void CreateTable(Type tableType, int timeoutMs = -1)
    {
        using var cmd = GenerateCreateTableCommand(tableType);
        WaitTableLock(tableType, timeoutMs);
        try
        {
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _tableLocks[tableType].Release();
        }
    }

    #endregion _implementation

    #region query

    public IQueryable<T> Query<T>()
    {
        // Each call returns a new queryable whose provider holds this service and the logger
        // factory.
        return new SQLiteQueryable<T>(new SQLiteProvider<T>(this, loggerFactory: _loggerFactory));
    }

    #endregion

    #endregion _databaseactions

    #region utilities

    /// <summary>
    /// Applies table scripts and runs migrations for the existing db for the current version
    /// </summary>
    /// <returns></returns>
    private async Task InitializeAsync(bool migrate = true, CancellationToken ct = default)
    {
        DatabaseVersion dbVer;
        // When the stored version already equals D.GetVersion(), table creation and migration
        // are skipped entirely.
        if (D.GetVersion() == (dbVer = await this.GetDatabaseVersionAsync()))
        {
            return;
        }

        // Table creation reads Version, so it is set to the schema the tables are created at.
        Version = dbVer == new DatabaseVersion(0, 0) ? D.GetVersion() : dbVer;

        ValidateProperties();

        // Table creation, migration and the first version write run in one transaction under the
        // Database source and commit together at the end.
        await using var t = await BeginTransactionAsync(DatabaseTransactionSource, ct);

        //first see if tables are there
        foreach (var field in typeof(D).GetFields())
        {
            // Each field of D names one table type; creation uses IF NOT EXISTS, so tables already
            // present are left as they are.
            await CreateTableAsync(field.FieldType);
        }

        // Version 0.0 marks a fresh database, which gets the current version written directly;
        // otherwise migrations run only when migrate is true, so a connect without migration
        // leaves the stored version unchanged.
        if (dbVer != new DatabaseVersion(0, 0))
        {
            //Not first time we have run migrations, so must be some change needed
            if(migrate)
            {
                await MigrateAsync();
            }
        }
        else
        {
            //first time, set the db version to be the current version
            await SetDatabaseVersionAsync(D.GetVersion());
        }

        if (ct.IsCancellationRequested)
        {
            // Roll back only when we actually stopped early.
            await t.RollbackAsync();
            return;
        }

        await t.CommitAsync(ct);
    }

    public void Migrate()
    {
        // Blocks the caller until the migrations finish.
        MigrateAsync().ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public TracedSemaphoreSlim GetTableLock(Type tableType) => _tableLocks[tableType];

    /// <summary>
    /// Returns the table <see cref="Type"/> registered on this database for
    /// <paramref name="tableName"/> (as mapped by <see cref="TableAttribute"/>,
    /// defaulting to the type name), or null if no such table exists.
    /// </summary>
    public Type? GetTableTypeFromName(string tableName) =>
        _tables.FirstOrDefault(t => t.TableName() == tableName);

    public async Task MigrateAsync()
    {
        if(D.GetVersion() == await this.GetDatabaseVersionAsync())
        {
            _logger.LogInformation("Database already at desired version {DatasetVersion}", D.GetVersion());
            return;
        }

        var dbVersion = await GetDatabaseVersionAsync();

        var version = D.GetVersion();

        _logger.LogInformation("Migrating database from version {DatasetVersion} to {NewDatasetVersion}",dbVersion, version);

        // Every migration is matched against the starting version, not against a version reached
        // by earlier steps. From 1.0 to 3.0, a migration to 2.0 whose range contains 1.0 runs, and
        // one to 3.0 runs only if its range also contains 1.0. Matches run in _migrations order.
        foreach (var m in _migrations.Where(m => m.FromVersionRange.Contains(dbVersion) &&
                                                 m.ToVersion > dbVersion &&
                                                 m.ToVersion <= version))
        {
            _logger.LogInformation("Running migration from {DatasetVersion} to {NewDatasetVersion}", m.FromVersionRange, m.ToVersion);
            var timing = DatabaseMetrics.Migration.Start();
            await m.MigrateAsync(this);
            timing.Log(_logger, $"{m.FromVersionRange} -> {m.ToVersion}");
        }

        // The target version is written after the loop whether or not any migration matched.
        await SetDatabaseVersionAsync(version);

        // Subscribers then hear of a whole-database change for every registered table.
        RaiseDatabaseChangedEvent();
        await NotifyAllAsync();
    }

    public async Task<bool> AnyBreakingChanges()
    {
        var dbVersion = await GetDatabaseVersionAsync();
        return HasBreakingMigration(dbVersion);
    }

    #endregion utilities

    #region datemigrations

    #region table

    private string PropertyToTable(PropertyInfo prop)
    {
        return "";
    }

    /// <summary>
    /// Decides whether a property is a column at the current Version. Coalesced properties, those
    /// whose ToVersion is older than Version, those whose FromVersion is newer, and
    /// ColumnAttribute.Ignore are excluded; at Version 2.0, a FromVersion of 3.0 or a ToVersion of
    /// 1.5 drops the column.
    /// </summary>
    private bool PropertyInTable(PropertyInfo prop)
    {
        if(prop.IsCoaleced())
        {
            return false; //coalce is just used for getting data storage strings, values into a enum for example
        }

        var toVersion = prop.GetCustomAttribute<ToVersionAttribute>();
        if(toVersion != null)
        {
            if(toVersion.ToVersion < Version)
            {
                return false;
            }
        }

        var fromVersion = prop.GetCustomAttribute<FromVersionAttribute>();
        if (fromVersion != null)
        {
            if (fromVersion.FromVersion > Version)
            {
                return false;
            }
        }

        var col = prop.GetCustomAttribute<ColumnAttribute>();
        if (col != null)
        {
            if(col.Ignore)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the CREATE TABLE statement followed by its index statements as one command text; a
    /// table Images with an indexed Path column ends in CREATE INDEX IF NOT EXISTS ix_Images_Path
    /// ON Images(Path);.
    /// </summary>
    private string ToTableCommand<T>()
    {
        Type type = typeof(T);

        var tableName = type.TableName();

        var columns = new List<string>();

        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

        foreach (var prop in properties)
        {
            string? tableCommand = ToTableCommand(prop);

            if (!string.IsNullOrEmpty(tableCommand))
            {
                columns.Add(tableCommand);
            }
        }

        var uniqueConstraint = type.GetUniqueConstraint();
        // The constraint, when present, is appended after the columns with a leading comma.
        uniqueConstraint = string.IsNullOrEmpty(uniqueConstraint) ? "" : ", " + uniqueConstraint;

        return
            $"CREATE TABLE IF NOT EXISTS {tableName} ({string.Join(", ", columns)}{uniqueConstraint});"
            + ToIndexCommands(type, tableName);
    }

    private string ToTableCommand(Type tableType)
    {
        var tableName = tableType.TableName();

        var columns = new List<string>();

        var uniqueConstraint = tableType.GetUniqueConstraint();
        if (string.IsNullOrEmpty(uniqueConstraint))
        {
            uniqueConstraint = "";
        }
        else
        {
            uniqueConstraint = ", " + uniqueConstraint;
        }

        var properties = tableType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

        // Unlike the generic overload, a type without public properties is rejected instead of
        // producing an empty column list.
        if (properties.Length == 0)
        {
            throw new Exception("No public properties found in type " + tableType.Name + ".");
        }

        foreach (var prop in properties)
        {
            string? tableCommand = ToTableCommand(prop);

            if (!string.IsNullOrEmpty(tableCommand))
            {
                columns.Add(tableCommand);
            }
        }

        return
            $"CREATE TABLE IF NOT EXISTS {tableName} ({string.Join(", ", columns)}{uniqueConstraint});"
            + ToIndexCommands(tableType, tableName);
    }

    private static string ToIndexCommands(Type tableType, string tableName)
    {
        var indexedColumns = tableType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.GetCustomAttribute<ColumnAttribute>()?.Indexed == true)
            .Select(p => p.ColumnName())
            .ToList();

        if (indexedColumns.Count == 0)
        {
            return string.Empty;
        }

        // Each indexed column gets its own statement named ix_<table>_<column>, appended with a
        // leading space.
        return string.Concat(indexedColumns.Select(column =>
            $" CREATE INDEX IF NOT EXISTS ix_{tableName}_{column} ON {tableName}({column});"));
    }

    private string? ToTableCommand(PropertyInfo prop, string? parent = null)
    {
        if(!PropertyInTable(prop))
        {
            return null;
        }

        string sqlType = prop.PropertyType.ToSQLiteType();

        // A type with no SQLite mapping is flattened: its sub-properties become columns of this
        // same table, checked recursively with the same rules.
        if(sqlType == null)
        {
            //Must be a nested type
            var properties = prop.PropertyType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            var nestedColumns = new List<string>();

            foreach (var subProp in properties)
            {
                string? subPropIsLinkTable = ToTableCommand(subProp, prop.ColumnName());

                if (!string.IsNullOrEmpty(subPropIsLinkTable))
                {
                    nestedColumns.Add(subPropIsLinkTable);
                }
            }

            // Returns an empty string when no sub-property qualifies, and the caller skips it.
            return String.Join(", ", nestedColumns);
        }

        var col = prop.GetCustomAttribute<ColumnAttribute>();

        if (col != null)
        {
            string pk = col.PrimaryKey ? "PRIMARY KEY" : "";
            string ai = col.AutoIncrement ? "AUTOINCREMENT" : "";
            string nn = col.NotNull ? "NOT NULL" : "";
            string u = col.Unique ? "UNIQUE" : "";
            string fk = prop.GetForignKeyReference() ?? "";

            // Flags that are absent leave extra spaces between words, which SQLite ignores; Trim
            // only strips the ends. PrimaryKey with AutoIncrement on an INTEGER Id gives Id
            // INTEGER PRIMARY KEY AUTOINCREMENT.
            return $"{prop.ColumnName()} {sqlType} {pk} {ai} {nn} {u} {fk}".Trim();
        }

        // Properties without ColumnAttribute become plain columns with no constraints.
        return $"{prop.ColumnName()} {sqlType}".Trim();
    }
    #endregion table
    #endregion datemigrations
}
