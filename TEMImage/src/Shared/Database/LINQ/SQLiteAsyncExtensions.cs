/*
 * Runs LINQ queries asynchronously against a SQLiteProvider<> without a compile-time reference to
 * its async API. Each extension checks the provider's runtime type, finds the provider method by
 * name through reflection, invokes it with the query expression and the token, and awaits the
 * returned task after casting it. Operators that take a predicate or selector first wrap the
 * source expression in a call to the matching Queryable operator, so the provider receives one
 * complete tree. ToListAsync, FirstOrDefaultAsync and CountAsync throw for other providers, while
 * MinAsync, MaxAsync and MinMaxAsync fall back to synchronous Queryable calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Shared.Database.LINQ;

public static class SQLiteAsyncExtensions
{
  /// <summary>
  /// Matches only when the provider's own runtime type is a constructed SQLiteProvider&lt;X&gt;, so
  /// a non-generic subclass of SQLiteProvider&lt;X&gt; does not match.
  /// </summary>
  private static bool IsSQLiteProvider(IQueryProvider provider)
  {
    var type = provider.GetType();
    return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(SQLiteProvider<>);
  }

  public static async Task<List<T>> ToListAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(source);
    // Cancellation is checked once here, before any reflection; after this the provider's task
    // alone observes the token.
    cancellationToken.ThrowIfCancellationRequested();

    if (!IsSQLiteProvider(source.Provider))
    {
      throw new InvalidOperationException("Query provider must be SQLiteProvider");
    }

    // GetMethod looks the method up by name alone, so renaming the provider method breaks this
    // lookup and the call fails at runtime, not at compile time.
    var method = source.Provider.GetType().GetMethod("ExecuteAsync");
    if (method == null)
    {
      throw new InvalidOperationException("Provider does not support async execution");
    }

    // An exception thrown synchronously inside the provider method arrives wrapped in
    // TargetInvocationException, while one stored in the returned task is rethrown unwrapped by
    // the await.
    var result = method.MakeGenericMethod(typeof(T)).Invoke(source.Provider, [source.Expression, cancellationToken]);
    // The provider must return exactly Task<List<T>>, or the cast throws InvalidCastException.
    return await (Task<List<T>>)result!;
  }

  public static async Task<T?> FirstOrDefaultAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(source);
    cancellationToken.ThrowIfCancellationRequested();

    if (!IsSQLiteProvider(source.Provider))
    {
      throw new InvalidOperationException("Query provider must be SQLiteProvider");
    }

    var method = source.Provider.GetType().GetMethod("FirstOrDefaultAsync");
    if (method == null)
    {
      throw new InvalidOperationException("Provider does not support async execution");
    }

    // The expression goes through unchanged, so the provider alone decides how to take the first
    // row.
    var result = method.MakeGenericMethod(typeof(T)).Invoke(source.Provider, [source.Expression, cancellationToken]);
    return await (Task<T?>)result!;
  }

  public static async Task<T?> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(predicate);
    cancellationToken.ThrowIfCancellationRequested();

    if (!IsSQLiteProvider(source.Provider))
    {
      throw new InvalidOperationException("Query provider must be SQLiteProvider");
    }

    var method = source.Provider.GetType().GetMethod("FirstOrDefaultAsync");
    if (method == null)
    {
      throw new InvalidOperationException("Provider does not support async execution");
    }

    // The delegate type selects the Queryable.FirstOrDefault overload that takes a predicate, and
    // the lambda conversion closes its generic parameter over T.
    var methodInfo = ((Func<IQueryable<T>, Expression<Func<T, bool>>, T?>)Queryable.FirstOrDefault).Method;
    // Quoting the predicate builds the same tree shape that Queryable.FirstOrDefault would build,
    // so the provider sees a normal query.
    var whereExpression = Expression.Call(null, methodInfo, source.Expression, Expression.Quote(predicate));

    var result = method.MakeGenericMethod(typeof(T)).Invoke(source.Provider, [whereExpression, cancellationToken]);
    return await (Task<T?>)result!;
  }

  public static async Task<int> CountAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(predicate);
    cancellationToken.ThrowIfCancellationRequested();

    if (!IsSQLiteProvider(source.Provider))
    {
      throw new InvalidOperationException("Query provider must be SQLiteProvider");
    }

    var method = source.Provider.GetType().GetMethod("CountAsync");
    if (method == null)
    {
      throw new InvalidOperationException("Provider does not support async count execution");
    }

    var methodInfo = ((Func<IQueryable<T>, Expression<Func<T, bool>>, int>)Queryable.Count).Method;
    var countExpression = Expression.Call(null, methodInfo, source.Expression, Expression.Quote(predicate));

    // Unlike the other operators, no MakeGenericMethod call is made here, so the provider's
    // CountAsync must be non-generic and take an Expression and a CancellationToken.
    var result = method.Invoke(source.Provider, [countExpression, cancellationToken]);
    return await (Task<int>)result!;
  }

  public static async Task<TResult?> MinAsync<T, TResult>(this IQueryable<T> source, Expression<Func<T, TResult>> selector, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(selector);
    cancellationToken.ThrowIfCancellationRequested();

    if (!IsSQLiteProvider(source.Provider))
    {
      // On any other provider this runs the synchronous Min and returns its value as an already
      // completed task.
      return source.Min(selector);
    }

    var method = source.Provider.GetType().GetMethod("MinAsync");
    if (method == null)
    {
      throw new InvalidOperationException("Provider does not support async min execution");
    }

    var methodInfo = ((Func<IQueryable<T>, Expression<Func<T, TResult>>, TResult>)Queryable.Min).Method;
    var minExpression = Expression.Call(null, methodInfo, source.Expression, Expression.Quote(selector));

    var result = method.MakeGenericMethod(typeof(TResult)).Invoke(source.Provider, [minExpression, cancellationToken]);
    return await (Task<TResult?>)result!;
  }

  public static async Task<TResult?> MaxAsync<T, TResult>(this IQueryable<T> source, Expression<Func<T, TResult>> selector, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(selector);
    cancellationToken.ThrowIfCancellationRequested();

    if (!IsSQLiteProvider(source.Provider))
    {
      // As in MinAsync, other providers get a synchronous Max.
      return source.Max(selector);
    }

    var method = source.Provider.GetType().GetMethod("MaxAsync");
    if (method == null)
    {
      throw new InvalidOperationException("Provider does not support async max execution");
    }

    var methodInfo = ((Func<IQueryable<T>, Expression<Func<T, TResult>>, TResult>)Queryable.Max).Method;
    var maxExpression = Expression.Call(null, methodInfo, source.Expression, Expression.Quote(selector));

    var result = method.MakeGenericMethod(typeof(TResult)).Invoke(source.Provider, [maxExpression, cancellationToken]);
    return await (Task<TResult?>)result!;
  }

  public static async Task<(TResult? min, TResult? max)> MinMaxAsync<T, TResult>(this IQueryable<T> source, Expression<Func<T, TResult>> selector, CancellationToken cancellationToken = default)
    where TResult : struct
  {
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(selector);
    cancellationToken.ThrowIfCancellationRequested();

    // The fallback runs two separate queries, one for Min and one for Max.
    if (!IsSQLiteProvider(source.Provider))
    {
      return (source.Min(selector), source.Max(selector));
    }

    var method = source.Provider.GetType().GetMethod("MinMaxAsync");
    if (method == null)
    {
      throw new InvalidOperationException("Provider does not support async minmax execution");
    }

    // MinMax is found by name with BindingFlags, so renaming it or changing its visibility makes
    // the null-forgiving access throw a NullReferenceException.
    var methodInfo = typeof(SQLiteAsyncExtensions).GetMethod("MinMax", BindingFlags.NonPublic | BindingFlags.Static)!
        .MakeGenericMethod(typeof(T), typeof(TResult));
    var minMaxExpression = Expression.Call(null, methodInfo, source.Expression, Expression.Quote(selector));

    var result = method.MakeGenericMethod(typeof(TResult)).Invoke(source.Provider, [minMaxExpression, cancellationToken]);
    // Because TResult is constrained to struct, TResult? here is Nullable<TResult>, and the
    // provider must return that exact tuple task type.
    return await (Task<(TResult?, TResult?)>)result!;
  }

  /// <summary>
  /// Serves only as a marker node in the expression tree for the provider's translator to
  /// recognise; calling it directly always throws.
  /// </summary>
  private static (TResult min, TResult max) MinMax<T, TResult>(IQueryable<T> source, Expression<Func<T, TResult>> selector) => throw new NotSupportedException("MinMax should only be called through the expression translator");
}
