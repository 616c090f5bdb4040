/*
 * Runs as a one-shot timer that re-arms itself in finally, so a pass never overlaps the next one
 * and each starts five seconds after the previous one ends. Every metric in a pass carries the
 * same snapshot time. The interval figures subtract values kept in fields from the previous pass,
 * so the first pass only records baselines. _previousSnapshotTime is written last so the Add
 * methods still see the earlier time.
 */
using System.Diagnostics;
using MITEVEX.Engine.Time;

namespace MITEVEX.Engine.PC;

/// <summary>
/// The five-second sampling pass: CPU and GC intervals, memory, thread pool, storage and the
/// registered metrics, then a thread-pool latency probe and one change notice.
/// </summary>
public partial class PCHealthMonitor
{
    /// <summary>
    /// These are binary units: 1 MB is 1,048,576 bytes and 1 GB is 1,073,741,824 bytes.
    /// </summary>
    private const double BytesPerMegabyte = 1024d * 1024d;
    private const double BytesPerGigabyte = 1024d * 1024d * 1024d;

    /// <summary>
    /// The method is async void because it is a timer callback. Every exception is caught here,
    /// since one escaping an async void method is rethrown on the thread pool and ends the process.
    /// </summary>
    private async void FiveSecondTimerCallback(object? state)
    {
        try
        {
            var snapshotTime = SWDateTime.UTCNow;
            // DateTime.MinValue marks that there is no earlier snapshot, so the interval metrics
            // skip this pass.
            var firstTimerIteration = _previousSnapshotTime == DateTime.MinValue;
            // One Process instance serves both methods and is disposed right after them.
            using (var process = Process.GetCurrentProcess())
            {
                AddCpuAndGCIntervalMetrics(process, snapshotTime, firstTimerIteration);
                AddMemoryMetrics(process, snapshotTime);
            }
            AddThreadPoolMetrics(snapshotTime, firstTimerIteration);
            AddStorageMetrics(snapshotTime);
            // ToList copies the registered methods, so the loop runs over a fixed list. Each
            // method supplies one metric per pass.
            foreach (var method in _registeredHealMonitorMetricMethods.ToList())
            {
                AddMetric(method());
            }
            _previousSnapshotTime = snapshotTime;

            // The latency is the wait between queueing the probe and a pool thread running it.
            _threadPoolStopwatch.Restart();
            // The probe is not awaited, so its result comes in after this pass returns.
            _ = Task.Run(MeasureThreadPoolLatency);

            await _performanceMetricsChangedBuffer.Enqueue(EventArgs.Empty);
        }
        catch (Exception exc)
        {
            try
            {
                // A failure while logging is swallowed too, so no exception can leave the async
                // void method.
                await Logger.Error(exc, nameof(FiveSecondTimerCallback));
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            // Infinite as the period keeps the timer one-shot. ObjectDisposedException means the
            // timer was disposed, and the pass chain stops there.
            try { _fiveSecondTimer.Change(5000, Timeout.Infinite); } catch (ObjectDisposedException) { }
        }
    }

    private void AddMemoryMetrics(Process process, DateTime snapshotTime)
    {
        void Add(string metricName, double value) => AddMetric(new SWPerformanceMetric(metricName, snapshotTime, Convert.ToDecimal(value)));

        // Refresh discards the Process object's cached figures; without it, every pass after the
        // first would repeat stale sizes.
        process.Refresh();
        Add("Memory (a): Total usage in Mb (from WorkingSet64)", process.WorkingSet64 / BytesPerMegabyte);
        Add("Memory (b): Physical usage in Mb (from PrivateMemorySize64)", process.PrivateMemorySize64 / BytesPerMegabyte);
        Add("Memory (c): Physical usage in Mb (from PagedMemorySize64)", process.PagedMemorySize64 / BytesPerMegabyte);
        // For example, a working set of 500 MB with 300 MB private gives 200.
        Add("Memory (d): Written to disk (WorkingSet64 - PrivateMemorySize64)", (process.WorkingSet64 - process.PrivateMemorySize64) / BytesPerMegabyte);

        var gcInfo = GC.GetGCMemoryInfo();
        Add("Memory (e): GC Heap Size in Mb", gcInfo.HeapSizeBytes / BytesPerMegabyte);
        Add("Memory (f): GC Total Committed Memory in Mb", gcInfo.TotalCommittedBytes / BytesPerMegabyte);
        Add("Memory (g): GC Total Available Memory in Mb", gcInfo.TotalAvailableMemoryBytes / BytesPerMegabyte);
        Add("Memory (h): GC Fragmented Bytes in Mb", gcInfo.FragmentedBytes / BytesPerMegabyte);
        Add("Memory (i): GC Memory Load in Mb", gcInfo.MemoryLoadBytes / BytesPerMegabyte);
        var generations = gcInfo.GenerationInfo;
        // Indexes 0 to 2 are the three GC generations.
        Add("Memory (k): GC Gen 0 Size in Mb", generations[0].SizeAfterBytes / BytesPerMegabyte);
        Add("Memory (l): GC Gen 1 Size in Mb", generations[1].SizeAfterBytes / BytesPerMegabyte);
        Add("Memory (m): GC Gen 2 Size in Mb", generations[2].SizeAfterBytes / BytesPerMegabyte);
        Add("Memory (p): GC Finalization Pending Count", gcInfo.FinalizationPendingCount);
        var pauses = gcInfo.PauseDurations;
        // The first pause of the last collection is used, or 0 when no pause is recorded.
        Add("Memory (w): GC Last Pause Duration in Ms", pauses.Length > 0 ? pauses[0].TotalMilliseconds : 0);
    }

    private void AddThreadPoolMetrics(DateTime snapshotTime, bool firstTimerIteration)
    {
        void Add(string metricName, long value) => AddMetric(new SWPerformanceMetric(metricName, snapshotTime, value));

        // The maximum thread counts are read once and cached, only while the field is still
        // negative.
        if (_maxTPWorkerThreads < 0)
        {
            ThreadPool.GetMaxThreads(out _maxTPWorkerThreads, out _maxTPIOThreads);
        }
        ThreadPool.GetAvailableThreads(out var availableWorkerThreads, out var availableIOThreads);
        Add("ThreadPool (a): ThreadCount (created)", ThreadPool.ThreadCount);
        // The number in use is the maximum minus the available count. For example, a maximum of
        // 32,767 with 32,760 available gives 7.
        Add("ThreadPool (b): Active Worker Threads (in use)", _maxTPWorkerThreads - availableWorkerThreads);
        Add("ThreadPool (c): Active IO Threads (in use)", _maxTPIOThreads - availableIOThreads);
        Add("ThreadPool (d): Pending Work Item Count (queued)", ThreadPool.PendingWorkItemCount);
        var completed = ThreadPool.CompletedWorkItemCount;
        if (!firstTimerIteration)
        {
            // This reports the work items completed since the last pass, for example 1,500 − 1,200
            // = 300. It is skipped on the first pass, where the difference would be the lifetime
            // total.
            Add("ThreadPool (e): Completed Work Item Count (in interval)", completed - _previousThreadPoolCompletedWorkItemCount);
        }
        // The baseline is stored on every pass, the first included.
        _previousThreadPoolCompletedWorkItemCount = completed;
    }

    private void AddStorageMetrics(DateTime snapshotTime)
    {
        try
        {
            // Only InvalidOperationException is handled here. Any other exception goes to the
            // callback's catch and skips the rest of the pass: the registered metrics, the
            // snapshot time update, the latency probe and the change notice.
            AddMetric(new SWPerformanceMetric("Storage (a): Available capacity in Gb on disk running Ixnoren", snapshotTime, Convert.ToDecimal(GetAvailableStorageCapacity() / BytesPerGigabyte)));
            AddMetric(new SWPerformanceMetric("Storage (b): Total capacity in Gb on disk running Ixnoren", snapshotTime, Convert.ToDecimal(GetTotalStorageCapacity() / BytesPerGigabyte)));
        }
        catch (InvalidOperationException exc)
        {
            Logger?.LogDebugMessageOnce("PCHealthMonitor could not read the storage capacity: " + exc.Message);
        }
    }
}
