using TEMImage.Features.LineIntervals.Domain.Interfaces;

namespace TEMImage.Features.LineIntervals.Presentation.Infrastructure;

/// <summary>
/// Single-flight gate for line-division work, guarded by an interlocked flag.
/// </summary>
public sealed class LineDivisionGate : ILineDivisionGate
{
    private int _running;

    /// <summary>Represents a value indicating whether division work is currently running.</summary>
    public bool IsBusy => Volatile.Read(in _running) != 0;

    /// <inheritdoc />
    public IDisposable? TryBegin()
    {
        // Only the caller that swaps 0 for 1 gets a token; every other caller sees non-zero and
        // gets null until that token is disposed.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return null;
        }

        return new Token(this);
    }

    private void End()
    {
        Interlocked.Exchange(ref _running, 0);
    }

    private sealed class Token : IDisposable
    {
        private LineDivisionGate? _gate;

        public Token(LineDivisionGate gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // Clearing the field before ending makes a second Dispose a no-op, so a repeated
            // dispose cannot release a gate that a later caller now holds.
            LineDivisionGate? gate = _gate;
            _gate = null;
            gate?.End();
        }
    }
}
