namespace TEMImage.Features.LineIntervals.Domain.Interfaces;

/// <summary>
/// Single-flight driving-direction division. TryBegin returns null when a run is already executing.
/// </summary>
public interface ILineDivisionGate
{
    /// <summary>
    /// Dispose the returned handle to release the gate.
    /// </summary>
    IDisposable? TryBegin();

    bool IsBusy { get; }
}
