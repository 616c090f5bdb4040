/*
 * Defines the lease status values and the lease record: status, generation, key hash, in-flight
 * operation and the instance list. It also has two helpers. One is an exclusive file lock that
 * lasts while its stream is open. The other is a background loop that calls a refresh delegate
 * once per interval until disposed.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace LicenseSystem.NetAPI;

public enum LicenseLeaseStatus { Unknown, CheckedOut, Changing, Revoking, CheckedIn }
public enum LicenseExitCheckInResult { NotLastInstance, CheckedIn, Failed }

internal sealed class LicenseLeaseOperationLock : IDisposable
{
    private readonly string _path;
    private FileStream _stream;

    public LicenseLeaseOperationLock(string path)
    {
        _path = path;
    }

    public void Acquire()
    {
        // FileShare.None makes the lock exclusive across processes; this throws IOException while
        // another handle holds the file, and the lock lasts until Dispose closes the stream.
        _stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public static bool IsHeld(string path)
    {
        // Probes by opening the file exclusively and closing it at once, creating it if absent;
        // success means no holder, and an IOException counts as held.
        try { using var _ = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); return false; }
        catch (IOException) { return true; }
    }

    public void Dispose() => _stream?.Dispose();
}
    
public sealed class LicenseLeaseState
{
    public int SchemaVersion { get; set; } = 1;
    public long Generation { get; set; }
    public string ProductKeyHash { get; set; } = string.Empty;
    public LicenseLeaseStatus Status { get; set; }
    public LicenseLeaseOperation Operation { get; set; }
    public bool IsForcedOverride { get; set; }
    public List<LicenseLeaseInstance> Instances { get; set; } = new();
}

public sealed class LicenseLeaseOperation
{
    public string PreviousProductKeyHash { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public DateTime ProcessStartedUtc { get; set; }
    public bool UsesOperationLock { get; set; }
    public LicenseLeaseStatus PreviousStatus { get; set; }
}

public sealed class LicenseRefreshScheduler : IDisposable
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Task _loop;
    private int _disposed;

    public LicenseRefreshScheduler(Func<CancellationToken, Task> refresh, TimeSpan interval)
    {
        _loop = RunAsync(refresh, interval, _cancellation.Token);
    }

    private static async Task RunAsync(Func<CancellationToken, Task> refresh, TimeSpan interval, CancellationToken ct)
    {
        // The first refresh runs only after one full interval, and each refresh is awaited before
        // the next wait, so calls never overlap; a non-cancellation exception from refresh ends
        // the loop.
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct)) await refresh(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cancellation.Cancel();
        // The token source is disposed only once the loop task completes, so the loop never sees a
        // disposed token.
        _ = _loop.ContinueWith(_ => _cancellation.Dispose(), TaskScheduler.Default);
    }
}
