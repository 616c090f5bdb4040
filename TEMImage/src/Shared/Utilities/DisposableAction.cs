/*
 * Runs a supplied action on the first Dispose only. Interlocked.Exchange clears the stored action
 * atomically, so repeated or concurrent Dispose calls invoke it just once.
 */
using System;
using System.Threading;

namespace TEMImage.Shared.Utilities;

public sealed class DisposableAction : IDisposable
{
    private Action? _onDispose;

    public DisposableAction(Action onDispose)
    {
        _onDispose = onDispose ?? throw new ArgumentNullException(nameof(onDispose));
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }
}
