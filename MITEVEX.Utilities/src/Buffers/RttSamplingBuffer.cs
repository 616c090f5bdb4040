/*
 * Keeps the latest 200 round-trip-time samples in a fixed-size circular buffer and sums them up as
 * median, 99th percentile and jitter. AddAsync serializes writers through a one-slot semaphore.
 * GetStats reads a sorted snapshot without taking that lock.
 */
using MITEVEX.Models.DTO.System;

namespace MITEVEX.Utilities.Buffers;

public class RttSamplingBuffer
{
    private const int Capacity = 200;
    private readonly CircularBuffer _buffer = new(Capacity);
    
		private readonly SemaphoreSlim _writeLock = new(1, 1);

	public async Task AddAsync(double rttMs)
	{
		await _writeLock.WaitAsync();
		try
		{
			_buffer.AddOrOverride(rttMs);
		}
		finally
		{
			_writeLock.Release();
		}
	}
	
    public RttStats GetStats()
    {
        var sorted = _buffer.GetSortedSnapshot();
        // With no samples, only SampleCount is set and the other stats keep their defaults.
        if (sorted.Length == 0)
            return new RttStats { SampleCount = 0 };

        var p50  = Percentile(sorted, 0.50);
        var p99  = Percentile(sorted, 0.99);

        // Jitter = mean absolute deviation from median
        var jitter = sorted.Average(v => Math.Abs(v - p50));

        return new RttStats
        {
            P50Ms       = Math.Round(p50, 3),
            P99Ms       = Math.Round(p99, 3),
            JitterMs    = Math.Round(jitter, 3),
            SampleCount = sorted.Length
        };
    }

    private static double Percentile(double[] sorted, double p)
    {
        if (sorted.Length == 1) return sorted[0];
        // Linear interpolation between neighbouring ranks, e.g. 5 samples at p=0.99 give index
        // 3.96, so the result is 4% of sorted[3] plus 96% of sorted[4].
        var index   = p * (sorted.Length - 1);
        var lower   = (int)Math.Floor(index);
        var upper   = (int)Math.Ceiling(index);
        var weight  = index - lower;
        return sorted[lower] * (1 - weight) + sorted[upper] * weight;
    }
}
