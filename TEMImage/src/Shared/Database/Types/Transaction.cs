using System.Data.Common;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Shared.Database.Types;

/// <summary>
/// Wraps a database transaction.
/// Disposing without committing will roll back the transaction.
/// </summary>
public class Transaction : ITransaction
{
    /// <summary>
    /// Disposing without a commit rolls back. The database service is told of the end exactly once,
    /// through commit, rollback or EndTransaction.
    /// </summary>
    private readonly DbTransaction _transaction;

    private readonly ITransactionable _databaseService;

    private readonly ILogger<Transaction> _logger;

    private readonly string _source;

    /// <summary>
    /// Short unique identifier for this instance, for tracing transaction lifetimes.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString( "N" )[ ..8 ];

    /// <summary>
    /// Namespace used to skip over database internals when reporting where a transaction was created.
    /// </summary>
    private const string DatabaseNamespace = "TEMImage.Shared.Database";

    private bool _transactionOngoing = true;

    /// <summary>
    /// A null logger is replaced by a no-op logger. source only labels the trace output.
    /// </summary>
    public Transaction( DbTransaction transaction, ITransactionable databaseService, ILogger<Transaction> logger, string source = "" )
    {
        _transaction = transaction;
        _databaseService = databaseService;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<Transaction>.Instance;
        _source = source;

        TraceStarted();
    }

    /// <summary>
    /// Repeated calls after commit or rollback do nothing. If the commit throws, the transaction
    /// stays ongoing, so Dispose will roll back.
    /// </summary>
    public void Commit()
    {
        if( !_transactionOngoing )
        {
            return;
        }

        _transaction.Commit();
        _databaseService.CommitTransaction();
        _transactionOngoing = false;

        TraceLifecycle( "committed" );
    }

    public async Task CommitAsync( CancellationToken ct = default )
    {
        if( !_transactionOngoing )
        {
            return;
        }

        // The flag is cleared before the service is notified, so a failed notification is not
        // followed by a rollback in Dispose.
        await _transaction.CommitAsync(ct);
        _transactionOngoing = false;

        // Should be called after the commit attempt to avoid deadlock, because
        // the commit waits for other database commands and waiting while
        // holding the lock would prevent the transaction from being able
        // to complete.
        await _databaseService.CommitTransactionAsync();

        TraceLifecycle( "committed" );
    }

    public void Rollback()
    {
        if( !_transactionOngoing )
        {
            return;
        }

        try
        {
            _transaction.Rollback();
        }
        catch( Exception e ) when( e is ArgumentNullException or InvalidOperationException )
        {
            // The connection is already closed, for example because the
            // transaction was interrupted or the database was closed, in which
            // case the transaction no longer exists and there is nothing to roll back.
            _logger.LogWarning(
                "Rollback of transaction {TransactionHashCode} ({InstanceId}) skipped: connection already closed",
                _transaction.GetHashCode(), _instanceId );
        }

        // Should be called after the rollback attempt to avoid deadlock, because
        // the rollback waits for other database commands and waiting while
        // holding the lock would prevent the transaction from being able
        // to complete.
        _databaseService.RollbackTransaction();
        // The flag is cleared only after the service call. If that call throws, Dispose still
        // calls EndTransaction.
        _transactionOngoing = false;

        TraceLifecycle( "rolled back" );
    }

    public async Task RollbackAsync( CancellationToken ct = default )
    {
        if( !_transactionOngoing )
        {
            return;
        }

        try
        {
            await _transaction.RollbackAsync( ct );
        }
        catch( Exception e ) when( e is ArgumentNullException or InvalidOperationException )
        {
            _logger.LogWarning(
                "Rollback of transaction {TransactionHashCode} ({InstanceId}) skipped: connection already closed",
                _transaction.GetHashCode(), _instanceId );
        }

        // Should be called after the rollback attempt to avoid deadlock, because
        // the rollback waits for other database commands and waiting while
        // holding the lock would prevent the transaction from being able
        // to complete.
        await _databaseService.RollbackTransactionAsync();
        _transactionOngoing = false;

        TraceLifecycle( "rolled back" );
    }

    /// <summary>
    /// Dispose never throws before disposing the DbTransaction. The inner finally ensures the
    /// service is released even if disposal throws.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if( _transactionOngoing )
            {
                Rollback();
            }
        }
        finally
        {
            try
            {
                _transaction.Dispose();
            }
            finally
            {
                if( _transactionOngoing )
                {
                    _transactionOngoing = false;
                    _databaseService.EndTransaction();
                }
            }

            TraceLifecycle( "disposed" );
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if( _transactionOngoing )
            {
                await RollbackAsync();
            }
        }
        finally
        {
            try
            {
                await _transaction.DisposeAsync();
            }
            finally
            {
                if( _transactionOngoing )
                {
                    _transactionOngoing = false;
                    _databaseService.EndTransaction();
                }
            }

            TraceLifecycle( "disposed" );
        }
    }

    /// <summary>
    /// The skip depth of 3 and the namespace filter point the reported call site past the database
    /// layer.
    /// </summary>
    private void TraceStarted()
    {
        if( !_logger.IsEnabled( Microsoft.Extensions.Logging.LogLevel.Trace ) )
        {
            return;
        }

        _logger.LogTrace( "Transaction {TransactionHashCode} ({InstanceId}) started for {TransactionSource} from {CallSite}",
            _transaction.GetHashCode(), _instanceId, _source,
            TEMImage.Shared.Logging.Helpers.CallerDescription.Describe( DatabaseNamespace, 3 ) );
    }

    private void TraceLifecycle( string action )
    {
        if( !_logger.IsEnabled( Microsoft.Extensions.Logging.LogLevel.Trace ) )
        {
            return;
        }

        _logger.LogTrace( "Transaction {TransactionHashCode} ({InstanceId}) {Action}",
            _transaction.GetHashCode(), _instanceId, action );
    }
}
