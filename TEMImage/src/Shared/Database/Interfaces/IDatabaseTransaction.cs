/*
 * Starts transactions tagged with a source string, either as a handle the caller holds or by
 * running a delegate that receives T. Synchronous calls take a millisecond timeout and async calls
 * a cancellation token.
 */
using TEMImage.Shared.Interfaces;

namespace TEMImage.Shared.Database.Interfaces;

public interface IDatabaseTransaction<T>
{
    ITransaction BeginTransaction(string source, int timeoutMs = -1);
    Task<ITransaction> BeginTransactionAsync(string source, CancellationToken ct = default);
    void InTransaction(string source, Action<T> action, int timeoutMs = -1);
    Task<TResult> InTransactionAsync<TResult>(string source, Func<T, Task<TResult>> action, CancellationToken ct = default);
    Task InTransactionAsync(string source, Func<T, Task> action, CancellationToken ct = default);

    string TransactionSource { get; }
}
