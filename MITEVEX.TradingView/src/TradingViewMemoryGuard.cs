/*
 * Decides from memory samples whether the chart is over its limit: a critical total trips the
 * check at once, while a total at or over budget trips it only after several samples in a row.
 */
using System;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView;

internal sealed class TradingViewMemoryGuard
{
    internal static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);
    private readonly TradingViewMemoryGuardOptions _options;
    private int _consecutive;

    internal TradingViewMemoryGuard(TradingViewMemoryGuardOptions options)
    {
        options.Validate();
        _options = options;
    }

    internal bool Observe(ulong usedHeapBytes, ulong externalBytes)
    {
        if (!_options.Enabled) return false;
        // Saturates at ulong.MaxValue instead of wrapping, so a huge external count cannot sum to
        // a small total.
        var reported = usedHeapBytes > ulong.MaxValue - externalBytes ? ulong.MaxValue : usedHeapBytes + externalBytes;
        if (reported >= _options.CriticalBytes) return true;
        if (reported < _options.BudgetBytes) { _consecutive = 0; return false; }
        // With budget 100, critical 200 and 3 samples, readings of 150, 150 and 150 give false,
        // false, true; any reading below 100 resets the count.
        return ++_consecutive >= _options.ConsecutiveSamples;
    }
}
