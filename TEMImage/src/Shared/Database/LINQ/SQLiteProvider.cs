/*
 * Turns LINQ expression trees into SQLite SQL with SQLiteExpressionTranslator, runs the SQL and
 * builds results with the projector the translator returns. Each execution method follows the same
 * steps. It resolves a table type, translates the expression with a table name, and waits on that
 * table's lock from the database handler while timing the wait. It then runs a fresh command and
 * reads the rows, releasing the lock and logging query time in a finally block. The reader is
 * disposed at the end of the try block, so every row is read before the lock is released.
 * CreateQuery wraps expressions in SQLiteQueryable instances that hold this provider.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database.LINQ
{
    /// <summary>
    /// LINQ provider that translates queries to SQLite and runs them
    /// </summary>
    public class SQLiteProvider<TTable> : IQueryProvider
    {
        /// <summary>
        /// Handler that maps table names to types, hands out per-table locks and creates commands;
        /// every execution method uses all three.
        /// </summary>
        public readonly IDbHandler db;
        /// <summary>
        /// When set, this name is passed to the translator instead of TTable's table name, even if
        /// looking it up with db.GetTableTypeFromName returns null and the type has to be found
        /// from the expression.
        /// </summary>
        private readonly string? _explicitTable; // Explicitly passed table name
        private readonly ILogger<SQLiteProvider<TTable>>? _logger;
        /// <summary>
        /// A null table leaves _explicitTable null, so TTable decides the table. A null
        /// loggerFactory leaves _logger null: trace calls are skipped through ?., and the metric
        /// Log calls receive a null logger.
        /// </summary>
        public SQLiteProvider(IDbHandler database, string table = null, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory = null)
        {
            db = database;
            _logger = loggerFactory?.CreateLogger<SQLiteProvider<TTable>>();

            // Check if the table parameter is provided and store it
            if (table != null)
            {
                _explicitTable = table;
            }
        }

        public IQueryable CreateQuery(Expression expression)
        {
            // The element type is the first generic argument of the expression's type, so an
            // expression typed IQueryable<T> yields SQLiteQueryable<T>. A non-generic expression
            // type makes First() throw.
            Type elementType = expression.Type.GetGenericArguments().First();
            return (IQueryable)Activator.CreateInstance(typeof(SQLiteQueryable<>).MakeGenericType(elementType), this, expression);
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            // Creates no SQL; translation is deferred until one of the Execute methods receives
            // the expression.
            return new SQLiteQueryable<TElement>(this, expression);
        }

        public object Execute(Expression expression)
        {
            // object is not a generic IEnumerable<>, so this takes the single-result path of
            // Execute<TResult>. It returns the first row projected as object, or null when there
            // are no rows.
            return Execute<object>(expression);
        }

        /// <summary>
        /// Runs synchronously. If TResult is exactly IEnumerable&lt;T&gt;, every row is projected
        /// into a List&lt;T&gt;; any other TResult gets the first row or default.
        /// </summary>
        public TResult Execute<TResult>(Expression expression)
        {
            // Parse the LINQ expression directly, using the explicitly provided table name if available
            var sqlBuilder = new SQLiteExpressionTranslator();
            // typeof(TTable) is never null, so the expression is searched only when an explicit
            // name is set and the handler finds no type for it.
            Type tableType = typeof(TTable);

            if (_explicitTable != null)
            {
                tableType = db.GetTableTypeFromName(_explicitTable);
            }

            if (tableType == null)
            { 
            // Get the actual type from the expression if the explicit table is not set
                tableType = GetTableTypeFromExpression(expression);
                if (tableType == null)
                {
                    // Thrown before the lock is taken, so nothing needs releasing.
                    throw new Exception("Could not deduce table type from expression");
                }
            }


            // The explicit name wins even when tableType came from the expression, so the lock and
            // the SQL can name different tables.
            var tableName = _explicitTable ?? tableType.TableName();
            // We'll have to get the element type from the translated query's results
            var (sql, projector) = sqlBuilder.Translate(expression, tableName);

            _logger?.LogTrace("Executing query: {Sql}", sql);
            // Measures only the time spent blocked on the table lock; query timing starts after
            // the lock is held.
            var lockTiming = DatabaseMetrics.LockWait.Start();

            TracedSemaphoreSlim dbLock = db.GetTableLock(tableType);
            // Taken outside the try: if waiting throws, the finally never runs and Release is not
            // called for a lock that was never acquired.
            dbLock.Wait();

            lockTiming.Log(_logger, tableName);
            var queryTiming = DatabaseMetrics.Query.Start();
            try
            {
                // A new command is created for every call; its text is the raw translated SQL with
                // no parameters added here.
                var command = db.CreateCommand();
                command.CommandText = sql;
                using SQLiteDataReader reader = command.ExecuteReader();
                // Handle both IEnumerable and single value results
                if (typeof(TResult).IsGenericType &&
                    typeof(TResult).GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    // Extract element type from the generic enumerable
                    Type elementType = typeof(TResult).GetGenericArguments()[0];

                    // Create a list of the element type
                    var list = (System.Collections.IList)Activator.CreateInstance(
                        typeof(List<>).MakeGenericType(elementType));

                    // Populate the list using the same projector function
                    while (reader.Read())
                    {
                        // The projector is given the element type, not TResult, so it builds one
                        // element per row.
                        list.Add(projector(reader, elementType));
                    }

                    // Cast through object because the list is built by reflection; List<T>
                    // satisfies the requested IEnumerable<T>.
                    return (TResult)(object)list;
                }
                else if (reader.Read()) // Single result (e.g. First(), FirstOrDefault())
                {
                    // Only the first row is read; any further rows are ignored.
                    return (TResult)projector(reader, typeof(TResult));
                }

                // No rows: null for reference types, the zero value for value types.
                return default; // Single default if no result
            }
            catch (SQLiteException ex)
            {
                // Rethrown with the SQL text in the message and the original exception as inner;
                // the finally below still releases the lock.
                throw new SQLiteException("Error executing query : " + sql, ex);
            }
            finally
            {
                // Released on success, on the early returns and on exceptions, which keeps the
                // per-table lock from staying held after a failed query.
                dbLock.Release();
                queryTiming.Log(_logger, tableName);
            }
        }

        /// <summary>
        /// Executes a LINQ query asynchronously
        /// </summary>
        public async Task<List<TElement>> ExecuteAsync<TElement>(Expression expression,
            CancellationToken cancellationToken = default)
        {
            // Parse the LINQ expression
            var sqlBuilder = new SQLiteExpressionTranslator();
            // Same table resolution as Execute: explicit name, then TTable, then the expression.
            Type tableType = typeof(TTable);

            if (_explicitTable != null)
            {
                tableType = db.GetTableTypeFromName(_explicitTable);
            }

            if (tableType == null)
            {
                tableType = GetTableTypeFromExpression(expression);
                if (tableType == null)
                {
                    throw new Exception("Could not deduce table type from expression");
                }
            }

            var tableName = _explicitTable ?? tableType.TableName();
            var (sql, projector) = sqlBuilder.Translate(expression, tableName);

            _logger?.LogTrace("Executing query: {Sql}", sql);

            var lockTiming = DatabaseMetrics.LockWait.Start();
            TracedSemaphoreSlim dbLock = db.GetTableLock(tableType);
            // If the token is cancelled while waiting, the exception is raised before the try, so
            // the lock is not released.
            await dbLock.WaitAsync(cancellationToken);
            lockTiming.Log(_logger, tableName);

            var queryTiming = DatabaseMetrics.Query.Start();
            try
            {
                var command = db.CreateCommand();
                command.CommandText = sql;

                // Execute query and materialize ALL results before releasing lock
                var results = new List<TElement>();
                // The returned reader is cast to SQLiteDataReader so it can be passed to the
                // projector.
                await using var reader = (SQLiteDataReader)await command.ExecuteReaderAsync(cancellationToken);

                while (await reader.ReadAsync(cancellationToken))
                {
                    // The projector's boxed result is cast to TElement; a mismatched type throws
                    // InvalidCastException while the lock is still held, and the finally releases
                    // it.
                    results.Add((TElement)projector(reader, typeof(TElement)));
                }

                // Returns an empty list, not null, when there are no rows.
                return results;
            }
            catch (SQLiteException ex)
            {
                throw new SQLiteException("Error executing query : " + sql, ex);
            }
            finally
            {
                dbLock.Release();
                queryTiming.Log(_logger, tableName);
            }
        }


        /// <summary>
        /// Executes a LINQ query asynchronously and returns the first element or default
        /// </summary>
        public async Task<TElement?> FirstOrDefaultAsync<TElement>(Expression expression,
            CancellationToken cancellationToken = default)
        {
            // Parse the LINQ expression
            var sqlBuilder = new SQLiteExpressionTranslator();
            // Same resolution as the other methods. Unlike Execute and ExecuteAsync, this method
            // and the aggregate methods below let SQLiteException propagate without adding the SQL
            // text.
            Type tableType = typeof(TTable);

            if (_explicitTable != null)
            {
                tableType = db.GetTableTypeFromName(_explicitTable);
            }

            if (tableType == null)
            {
                // Get the actual type from the expression if the explicit table is not set
                tableType = GetTableTypeFromExpression(expression);
                if (tableType == null)
                {
                    throw new Exception("Could not deduce table type from expression");
                }
            }

            var tableName = _explicitTable ?? tableType.TableName();
            var (sql, projector) = sqlBuilder.Translate(expression, tableName);

            _logger?.LogTrace("Executing query: {Sql}", sql);
            var lockTiming = DatabaseMetrics.LockWait.Start();

            TracedSemaphoreSlim dbLock = db.GetTableLock(tableType);
            await dbLock.WaitAsync(cancellationToken);

            lockTiming.Log(_logger, tableName);
            var queryTiming = DatabaseMetrics.Query.Start();
            try
            {
                // Throws inside the try, so the lock taken above is still released.
                var command = db.CreateCommand() ?? throw new SQLiteException("Could not create command");
                if (!sql.Contains("LIMIT"))
                {
                    // Relies on the translated SQL ending with a semicolon; only that one is
                    // replaced, e.g. "SELECT * FROM t;" becomes "SELECT * FROM t LIMIT 1;". With
                    // no semicolon the SQL runs unchanged.
                    command.CommandText = sql.EndsWith(';') ? sql[..^1] + " LIMIT 1;" : sql;
                }
                else
                {
                    var limitStartIndex = sql.IndexOf("LIMIT");
                    var limitEndIndex = sql.IndexOf(";", limitStartIndex);
                    var limitSubstring = sql.Substring(limitStartIndex, limitEndIndex - limitStartIndex + 1);
                    // SQL that already contains LIMIT runs exactly as translated.
                    command.CommandText = sql;
                }

                await using SQLiteDataReader reader = (SQLiteDataReader)await command.ExecuteReaderAsync(cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    // Only the first row is projected, even if the SQL returns more.
                    return (TElement)projector(reader, typeof(TElement));
                }

                // No row gives null for reference types and the zero value for value types.
                return default;
            }
            finally
            {
                dbLock.Release();
                queryTiming.Log(_logger, tableName);
            }
        }

        /// <summary>
        /// Executes a count query asynchronously
        /// </summary>
        public async Task<int> CountAsync(Expression expression, CancellationToken cancellationToken = default)
        {
            // Parse the LINQ expression
            var sqlBuilder = new SQLiteExpressionTranslator();
            // Count uses the same translator, so the expression must translate to SQL whose first
            // column the projector can turn into an int.
            Type tableType = typeof(TTable);

            if (_explicitTable != null)
            {
                tableType = db.GetTableTypeFromName(_explicitTable);
            }

            if (tableType == null)
            { 
                tableType = GetTableTypeFromExpression(expression);

                if (tableType == null)
                {
                    throw new Exception("Could not deduce table type from expression");
                }
            }

            var tableName = _explicitTable ?? tableType.TableName();
            var (sql, projector) = sqlBuilder.Translate(expression, tableName);

            _logger?.LogTrace("Executing count query: {Sql}", sql);
            var lockTiming = DatabaseMetrics.LockWait.Start();

            TracedSemaphoreSlim dbLock = db.GetTableLock(tableType);
            await dbLock.WaitAsync(cancellationToken);

            lockTiming.Log(_logger, tableName);
            var queryTiming = DatabaseMetrics.Query.Start();
            try
            {
                var command = db.CreateCommand();
                // Checked inside the try so the finally still releases the lock.
                if (command == null)
                {
                    throw new SQLiteException("Could not create command");
                }

                command.CommandText = sql;
                await using SQLiteDataReader reader = (SQLiteDataReader)await command.ExecuteReaderAsync(cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    // Unboxing needs the projector to return exactly a boxed int; any other boxed
                    // numeric type throws InvalidCastException.
                    return (int)projector(reader, typeof(int));
                }

                // An empty result set counts as zero.
                return 0;
            }
            finally
            {
                dbLock.Release();
                queryTiming.Log(_logger, tableName);
            }
        }

        /// <summary>
        /// Returns the projected first row cast to TResult?. With an unconstrained TResult,
        /// TResult? is TResult itself for value types.
        /// </summary>
        public async Task<TResult?> MinAsync<TResult>(
    Expression expression,
    CancellationToken cancellationToken = default)
        {
            // Parse LINQ expression
            var sqlBuilder = new SQLiteExpressionTranslator();
            // Same resolution and locking sequence as the other methods.
            Type tableType = typeof(TTable);

            if (_explicitTable != null)
            {
                tableType = db.GetTableTypeFromName(_explicitTable);
            }

            if (tableType == null)
            {
                tableType = GetTableTypeFromExpression(expression);

                if (tableType == null)
                {
                    throw new Exception("Could not deduce table type from expression");
                }
            }

            var tableName = _explicitTable ?? tableType.TableName();
            var (sql, projector) = sqlBuilder.Translate(expression, tableName);

            _logger?.LogTrace("Executing min query: {Sql}", sql);
            var lockTiming = DatabaseMetrics.LockWait.Start();

            TracedSemaphoreSlim dbLock = db.GetTableLock(tableType);
            await dbLock.WaitAsync(cancellationToken);

            lockTiming.Log(_logger, tableName);
            var queryTiming = DatabaseMetrics.Query.Start();
            try
            {
                var command = db.CreateCommand();
                if (command == null)
                {
                    throw new SQLiteException("Could not create command");
                }

                command.CommandText = sql;
                await using SQLiteDataReader reader = (SQLiteDataReader)await command.ExecuteReaderAsync(cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                    return (TResult?)projector(reader, typeof(TResult));
            }
            finally
            {
                dbLock.Release();
                queryTiming.Log(_logger, tableName);
            }
            // Reached only when no row was read, after the finally has released the lock.
            // Reference types give null, and a value type such as int gives 0, not null.
            return default; // Could not read from reader
        }




        /// <summary>
        /// Mirrors MinAsync. Only the log text differs; which aggregate runs depends entirely on
        /// the translated expression.
        /// </summary>
        public async Task<TResult?> MaxAsync<TResult>(
    Expression expression,
    CancellationToken cancellationToken = default)
        {
            // Parse LINQ expression
            var sqlBuilder = new SQLiteExpressionTranslator();
            Type tableType = typeof(TTable);

            if (_explicitTable != null)
            {
                tableType = db.GetTableTypeFromName(_explicitTable);
            }

            if (tableType == null)
            {
                tableType = GetTableTypeFromExpression(expression);

                if (tableType == null)
                {
                    throw new Exception("Could not deduce table type from expression");
                }
            }

            var tableName = _explicitTable ?? tableType.TableName();
            var (sql, projector) = sqlBuilder.Translate(expression, tableName);

            _logger?.LogTrace("Executing max query: {Sql}", sql);
            var lockTiming = DatabaseMetrics.LockWait.Start();

            TracedSemaphoreSlim dbLock = db.GetTableLock(tableType);
            await dbLock.WaitAsync(cancellationToken);

            lockTiming.Log(_logger, tableName);
            var queryTiming = DatabaseMetrics.Query.Start();
            try
            {
                var command = db.CreateCommand();
                if (command == null)
                {
                    throw new SQLiteException("Could not create command");
                }

                command.CommandText = sql;
                await using SQLiteDataReader reader = (SQLiteDataReader)await command.ExecuteReaderAsync(cancellationToken);

                if (await reader.ReadAsync(cancellationToken))
                    return (TResult?)projector(reader, typeof(TResult));
            }
            finally
            {
                dbLock.Release();
                queryTiming.Log(_logger, tableName);
            }
            // As in MinAsync, no row gives null for reference types and zero for value types.
            return default; // Could not read from reader
        }





        /// <summary>
        /// Executes a combined Min/Max query asynchronously, returning both values
        /// </summary>
        public async Task<(TResult? MinValue, TResult? MaxValue)> MinMaxAsync<TResult>(
            Expression expression,
            CancellationToken cancellationToken = default) where TResult : struct
        {
            // Parse LINQ expression
            var sqlBuilder = new SQLiteExpressionTranslator();
            Type tableType = typeof(TTable);

            if (_explicitTable != null)
            {
                tableType = db.GetTableTypeFromName(_explicitTable);
            }

            if (tableType == null)
            {
                tableType = GetTableTypeFromExpression(expression);

                if (tableType == null)
                {
                    throw new Exception("Could not deduce table type from expression");
                }
            }

            var tableName = _explicitTable ?? tableType.TableName();
            var (sql, projector) = sqlBuilder.Translate(expression, tableName);

            _logger?.LogTrace("Executing minmax query: {Sql}", sql);

            var lockTiming = DatabaseMetrics.LockWait.Start();
            TracedSemaphoreSlim dbLock = db.GetTableLock(tableType);
            await dbLock.WaitAsync(cancellationToken);
            lockTiming.Log(_logger, tableName);

            var queryTiming = DatabaseMetrics.Query.Start();
            try
            {
                var command = db.CreateCommand() ?? throw new SQLiteException("Could not create command");
                command.CommandText = sql;
                await using SQLiteDataReader reader = (SQLiteDataReader)await command.ExecuteReaderAsync(cancellationToken);

                if (await reader.ReadAsync(cancellationToken))
                {
                    // Requests the type (TResult?, TResult?), for example ValueTuple<int?, int?>,
                    // but the check below accepts only a boxed ValueTuple<object?, object?>.
                    var result = projector(reader, typeof((TResult?, TResult?)));
                    // A boxed ValueTuple<int?, int?> would not match this pattern and would throw
                    // "Unexpected result type".
                    if (result is ValueTuple<object?, object?> tuple)
                    {
                        // Each item unboxes to Nullable<TResult>: a boxed 5 becomes 5, and null
                        // stays null. For example, (5, null) is returned as (5, null).
                        return ((TResult?)tuple.Item1, (TResult?)tuple.Item2);
                    }
                    else
                    {
                        throw new Exception("Unexpected result type");
                    }
                }

                // No row gives (null, null).
                return default;
            }
            finally
            {
                dbLock.Release();
                queryTiming.Log(_logger, tableName);
            }
        }

        /// <summary>
        /// Searches depth-first for a type whose IsTableType check succeeds and returns the first
        /// match.
        /// </summary>
        private Type GetTableTypeFromExpression(System.Linq.Expressions.Expression expr)
        {
            // Try to deduce the type from the first generic argument of the expression
            Type tableType = expr.Type.GetGenericArguments().FirstOrDefault();

            // For an expression typed IQueryable<T> the candidate is T. A non-generic type has no
            // arguments, so FirstOrDefault gives null.
            if (tableType != null && tableType.IsTableType())
            {
                return tableType;
            }

            // If the expression is a method call, try to deduce the type from its arguments
            if (expr.NodeType == ExpressionType.Call)
            {
                var methodCallExpr = (MethodCallExpression)expr;
                // Arguments are checked in order. For a call such as Where(source, predicate), the
                // source comes first, so the queryable's element type is found before the quoted
                // predicate is reached.
                foreach (var argument in methodCallExpr.Arguments)
                {
                    // Recursively check each argument for a table type
                    tableType = GetTableTypeFromExpression(argument);
                    // Only Call nodes recurse. A quoted lambda stops here, because its first
                    // generic argument is a delegate type rather than a table type.
                    if (tableType != null && tableType.IsTableType())
                    {
                        return tableType;
                    }
                }
            }

            // Callers turn this null into an exception before taking any lock.
            return null; // Type could not be determined
        }

    }


}
