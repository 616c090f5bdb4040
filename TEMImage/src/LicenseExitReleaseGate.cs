using System.Threading;

namespace TEMImage;

/// <summary>
/// UI-free lifecycle gate that lets the exit release run at most once.
/// </summary>
internal sealed class LicenseExitReleaseGate
{
    /// <summary>
    /// The state only moves forward, Idle to InProgress through TryBegin and then to Finished, and
    /// never returns to Idle.
    /// </summary>
    private const int Idle = 0;
    private const int InProgress = 1;
    private const int Finished = 2;
    private int _state;

    /// <summary>True while exit release is in progress.</summary>
    public bool IsInProgress => Volatile.Read(ref _state) == InProgress;

    /// <summary>True after release has been finalized.</summary>
    public bool IsFinished => Volatile.Read(ref _state) == Finished;

    /// <summary>
    /// Atomically marks release as started.
    /// Returns <c>true</c> when this call owns the release operation.
    /// </summary>
    public bool TryBegin() => Interlocked.CompareExchange(ref _state, InProgress, Idle) == Idle;

    /// <summary>Marks exit release as finalized.</summary>
    public void Complete() => Interlocked.Exchange(ref _state, Finished);
}
