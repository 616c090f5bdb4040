/*
 * Collapses concurrent calls for the same key into one running operation, so every caller that
 * arrives while it is pending awaits the same task and gets its result or exception.
 */
using System.Collections.Concurrent;

namespace MITEVEX.ViewModels.Services;

internal sealed class SingleFlightOperation<TKey, TResult>
    where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, Lazy<Task<TResult>>> _operations = new();

    public async Task<TResult> Run(TKey key, Func<TKey, Task<TResult>> operation)
    {
        var pending = _operations.GetOrAdd(
            key,
            operationKey => new Lazy<Task<TResult>>(
                () => operation(operationKey),
                LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            return await pending.Value;
        }
        finally
        {
            // Removes the entry only if it still maps to this caller's Lazy, so a newer operation
            // for the key is kept; the next call after completion starts fresh.
            _ = _operations.TryRemove(new KeyValuePair<TKey, Lazy<Task<TResult>>>(key, pending));
        }
    }
}
