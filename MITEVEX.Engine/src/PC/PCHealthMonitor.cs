using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using ConcurrentCollections;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace MITEVEX.Engine.PC;

/// <summary>
/// A class for monitoring the performance of the machine on which the Ixnoren program is running,
/// with methods that return performance metrics in a way that is platform agnostic
/// </summary>
public partial class PCHealthMonitor
{
    /// <summary>
    /// The _previous* fields hold the cumulative readings from the last pass, and each interval
    /// metric is the difference between the current reading and these. They are updated even on
    /// passes that report nothing, so the next pass always has a baseline.
    /// </summary>
    private DateTime _previousSnapshotTime = DateTime.MinValue;
    private long _previousTimestamp;
    private TimeSpan _previousUserProcessorTime;
    private TimeSpan _previousPrivilegedProcessorTime;
    private MachineCpuTimes? _previousMachineCpuTimes;
    private TimeSpan _previousGCPauseDuration;
    private long _previousAllocatedBytes;
    private readonly int[] _previousGCCollectionCounts = new int[3];
    private long _previousThreadPoolCompletedWorkItemCount;
    /// <summary>
    /// Samples the combined CPU time of runtime threads with these names. Its own baseline advances
    /// on every successful sample.
    /// </summary>
    private readonly NamedThreadCpuTracker _gcThreadTracker = new(".NET BGC", ".NET Server GC");
    private readonly object _monitoredThreadsLock = new();
    private readonly Dictionary<string, MonitoredThread> _monitoredThreads = new();

    /// <summary>
    /// A value indicating how quickly the UI responded to the Task.Delay(0) request.
    /// Value 1 is the most responsive.
    /// </summary>
    public int SWUIResponsivenessLevel { get; private set; } = 1;

    public PCHealthMonitor(IBufferManager bufferManager, ILogger logger)
    {
        _bufferManager = bufferManager;
        Logger = logger;
        // Due time 0 with period Infinite means the callback fires once, straight away, on a pool
        // thread. This constructor sets up no repetition.
        _fiveSecondTimer = new Timer(FiveSecondTimerCallback, null, 0, Timeout.Infinite);
        _performanceMetricsChangedBuffer = bufferManager.CreateAllItemsBuffer<EventArgs>(PassAlongPerformanceMetricsChanged, "PerformanceMetricsChanged");
    }

    public ILogger Logger { get; }

    /// <summary>
    /// Subscribe to events signifying that performance metrics have changed with methods that are asynchronous
    /// and return a generic event args result
    /// </summary>
    /// <param name="subscribeType"></param>
    /// <param name="callback"></param>
    public void SubscribeToPerformanceMetricsChanged(
       SWSubscribeType subscribeType,
        Func<EventArgs, Task> callback)
    {
        // Any value other than _0_DoSubscribe unsubscribes.
        if (subscribeType == SWSubscribeType._0_DoSubscribe)
        {
            // Subscribers are held in a set. Subscribing the same delegate (same method and
            // target) twice keeps one entry, and one unsubscribe removes it.
            _performanceMetricsChangedSubscribers.Add(callback);
        }
        else
        {
            _performanceMetricsChangedSubscribers.TryRemove(callback);
        }
    }

    private async Task PassAlongPerformanceMetricsChanged(EventArgs args)
    {
        // Subscribers run one after another, each awaited before the next. An exception from one
        // ends the loop, and the rest are not called for that event.
        foreach (var subscriber in _performanceMetricsChangedSubscribers)
        {
            await subscriber(args);
        }
    }

    private ConcurrentHashSet<Func<EventArgs, Task>> _performanceMetricsChangedSubscribers = new();

    /// <summary>
    /// Captures CPU use metrics and garbage collection (GC) diagnostics,
    /// storing the data as performance metrics for both the current process and the host machine.
    /// </summary>
    /// <remarks>The metrics include CPU utilization percentages for the process and machine, time spent in
    /// user, kernel, and idle states, CPU cycles stolen by the hypervisor (on Linux systems), as well as GC pause
    /// times, allocation rates, and GC collection counts per generation. Early (zero-duration) intervals produce no
    /// metrics because no previous sample exists to compute an interval delta against.
    ///
    /// Most computed percentages are bounded to the intentional inclusive range [0, 100], and negative
    /// accumulator differences defensively are discarded. If a performance counter is unavailable, the failure is
    /// logged at debug level and that metric is skipped.</remarks>
    /// <param name="process"></param>
    /// <param name="snapshotTime"></param>
    /// <param name="firstTimerIteration"></param>
    private void AddCpuAndGCIntervalMetrics(Process process, DateTime snapshotTime, bool firstTimerIteration)
    {
        // Local helper that guards against non-finite results: an interval in which every clock
        // reading coincides (a zero interval) divides by zero, and we must not plot the result.
        void Add(string metricName, double value)
        {
            if (double.IsFinite(value))
            {
                AddMetric(new SWPerformanceMetric(metricName, snapshotTime, Convert.ToDecimal(value)));
            }
        }

        // Stopwatch timestamps are monotonic, so the interval is unaffected by wall-clock changes.
        var timestamp = Stopwatch.GetTimestamp();
        // The first iteration reports an interval of 0. That turns off every delta below while the
        // baselines are still captured.
        var intervalMilliseconds = firstTimerIteration ? 0 :
            Stopwatch.GetElapsedTime(_previousTimestamp, timestamp).TotalMilliseconds;
        var intervalSampled = intervalMilliseconds > 0;
        _previousTimestamp = timestamp;
        double? processPercentage = null;

        #region CPU utilization
        // Process (c) % CPU Utilisation: fraction of one core used by our process - percentage of one core, may exceed 100
        // Process (d) % Utilisation by our process by mode, split by whether user or kernel
        try
        {
            var userProcessorTime = process.UserProcessorTime;
            var privilegedProcessorTime = process.PrivilegedProcessorTime;
            if (intervalSampled)
            {
                var userMilliseconds = (userProcessorTime - _previousUserProcessorTime).TotalMilliseconds;
                var privilegedMilliseconds = (privilegedProcessorTime - _previousPrivilegedProcessorTime).TotalMilliseconds;
                // A negative delta, where the counter went backwards, is treated as no CPU use.
                var targetProcessCpuMilliseconds = Math.Max(0, userMilliseconds + privilegedMilliseconds);
                // Dividing by the core count makes this a share of the whole machine. Example:
                // 4000 ms of CPU over a 5000 ms interval on 8 cores is 4000 / 5000 / 8 * 100 = 10.
                var rawProcessPercentage = targetProcessCpuMilliseconds / intervalMilliseconds / Environment.ProcessorCount * 100;
                processPercentage = ClampPercentage(rawProcessPercentage);
                Add("CPU (c) Ixnoren % CPU Utilisation", processPercentage!.Value);
                // Skipped when the process used no CPU in the interval, which would divide zero by
                // zero.
                if (userMilliseconds + privilegedMilliseconds > 0)
                {
                    // Example: 300 ms kernel out of 1200 ms total gives 25.
                    Add("CPU (d): Ixnoren % of its CPU time spent in kernel",
                        ClampPercentage(privilegedMilliseconds / (userMilliseconds + privilegedMilliseconds) * 100));
                }
            }
            _previousUserProcessorTime = userProcessorTime;
            _previousPrivilegedProcessorTime = privilegedProcessorTime;
        }
        catch (Exception exc)
        {
            // A failure here leaves processPercentage null, so (b) below is not reported on this
            // pass. The machine and GC sections still run.
            Logger?.Debug("PCHealthMonitor could not obtain process CPU times: " + exc.Message);
        }

        // Machine (a) % CPU Utilisation of total machine across all cores: averages these across all tags representing usage (a)-(e) of https://manpages.debian.org/bookworm/manpages/proc_stat.5.en.html
        // Machine (b) % CPU Utilisation (excl. our process): (a) minus (c)
        // Machine (e) % CPU Utilization by other VMs on the same hypervisor (for example where a VM has its CPU cores pinned to actual CPU cores, and these actual CPU cores are being used by other VMs, essentially 'stealing' processing power)
        try
        {
            if (MachineCpuReader.TryRead(out var machineTimes))
            {
                // Needs a previous successful read. A failed read keeps the older baseline, so the
                // next delta spans both intervals.
                if (intervalSampled && _previousMachineCpuTimes is { } previousMachineCpu)
                {
                    // Requires the total to have grown. An equal total would divide by zero, and a
                    // smaller one would give a negative share.
                    if (machineTimes.Total > previousMachineCpu.Total)
                    {
                        // Example: total ticks up by 1000 and busy ticks up by 250 gives 25.
                        double totalDelta = machineTimes.Total - previousMachineCpu.Total;
                        var machinePercentage = ClampPercentage(
                            ((double)machineTimes.Busy - (double)previousMachineCpu.Busy) / totalDelta * 100);
                        Add("CPU (a): Machine % CPU Utilisation", machinePercentage);
                        if (processPercentage != null)
                        {
                            // This is (a) minus (c), clamped so that a process share above the
                            // machine share reports 0 rather than a negative value.
                            Add("CPU (b): Other processes % CPU Utilisation", ClampPercentage(machinePercentage - processPercentage.Value));
                        }

                        if (OperatingSystem.IsLinux())
                        {
                            Add("CPU (e): Machine % CPU stolen by hypervisor", ClampPercentage(
                               ((double)machineTimes.Steal - (double)previousMachineCpu.Steal) / totalDelta * 100));
                        }
                    }
                }
                _previousMachineCpuTimes = machineTimes;
            }
        }
        catch (Exception exc)
        {
            Logger?.Debug("PCHealthMonitor could not obtain machine CPU times: " + exc.Message);
        }

        // Monitored in-process threads (GC/JIT) (g)/(h) % CPU Utilisation
        try
        {
            // Same lock as SetMonitoredThread, which disposes and replaces handles. Holding it
            // keeps a handle from being disposed in the middle of a sample.
            lock (_monitoredThreadsLock)
            {
                foreach (var monitored in _monitoredThreads)
                {
                    if (!monitored.Value.Handle.TryGetCpuTime(out var cpuTime))
                    {
                        // Clearing the baseline means the next successful read only records a
                        // value, instead of reporting a delta across the gap.
                        monitored.Value.LastCpuTime = null;
                        continue;
                    }
                    if (intervalSampled && monitored.Value.LastCpuTime.HasValue)
                    {
                        // The dictionary key is the metric name. The value is a share of one core,
                        // since a single thread can use at most one, and it is clamped to 100.
                        Add(monitored.Key, ClampPercentage(
                            (cpuTime - monitored.Value.LastCpuTime.Value).TotalMilliseconds
                            / intervalMilliseconds * 100));
                    }
                    monitored.Value.LastCpuTime = cpuTime;
                }
            }
        }
        catch (Exception exc)
        {
            Logger?.Debug("PCHealthMonitor could not obtain thread CPU times: " + exc.Message);
        }
        #endregion CPU utilization

        #region GC
        // GC (a) % of time paused for GC: proportion of the interval during which process threads were suspended (pausing all managed code) for GC
        // GC (b) GC Threads % CPU Utilisation: background GC worker threads - % of one core
        // GC (c) Allocation rate Mb/s: Rate of memory allocation (& garbage)
        // GC (d), (e) & (f) GC collections in interval, by generation of object being collected. Gen0 is short-lived, Gen2 long lived objects - some consider this a proxy for total GC cost
        try
        {
            // Pause duration, allocated bytes and collection counts are cumulative since process
            // start; only their deltas are reported.
            var pauseDuration = GC.GetTotalPauseDuration();
            // precise: false is cheaper and may lag the exact total slightly.
            var allocatedBytes = GC.GetTotalAllocatedBytes(precise: false);
            var collectionCounts = new[] { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) };
            if (intervalSampled)
            {
                Add("GC (a): % of time paused for GC",
                    ClampPercentage((pauseDuration - _previousGCPauseDuration).TotalMilliseconds / intervalMilliseconds * 100));
                // 1048576 bytes make one MiB. Example: 52428800 bytes over 5000 ms is 50 / 5 = 10.
                Add("GC (c): Allocation rate in Mb/s", Math.Max(0, (allocatedBytes - _previousAllocatedBytes) / 1048576d / (intervalMilliseconds / 1000d)));
                // Gen2 collections also collect the younger generations, so those counters would double count: separate them out
                var gen2 = collectionCounts[2] - _previousGCCollectionCounts[2];
                // CollectionCount(n) also counts collections of older generations. Example: deltas
                // of gen0 7, gen1 3 and gen2 1 give gen2 1, gen1 3 - 1 = 2, gen0 7 - 1 - 2 = 4.
                var gen1 = (collectionCounts[1] - _previousGCCollectionCounts[1]) - gen2;
                var gen0 = (collectionCounts[0] - _previousGCCollectionCounts[0]) - gen2 - gen1;
                Add("GC (d): Gen 0 collections in interval", Math.Max(0, gen0));
                Add("GC (e): Gen 1 collections in interval", Math.Max(0, gen1));
                Add("GC (f): Gen 2 collections in interval", Math.Max(0, gen2));
            }
            _previousGCPauseDuration = pauseDuration;
            _previousAllocatedBytes = allocatedBytes;
            // Copied into the existing readonly array rather than replacing it.
            Array.Copy(collectionCounts, _previousGCCollectionCounts, collectionCounts.Length);

            // intervalSampled is tested last, so the tracker still samples on the first pass and
            // has a baseline for the next.
            if (NamedThreadCpuTracker.IsSupported && _gcThreadTracker.TrySampleCpuDelta(out var gcThreadCpu)
                && intervalSampled)
            {
                // Not clamped to 100, because several GC threads together can exceed one core.
                Add("GC (b): Background GC threads % of one core",
                    Math.Max(0, gcThreadCpu.TotalMilliseconds / intervalMilliseconds * 100));
            }
        }
        catch (Exception exc)
        {
            Logger?.Debug("PCHealthMonitor could not obtain GC interval metrics: " + exc.Message);
        }
        #endregion GC
    }

    /// <summary>
    /// Math.Clamp returns NaN unchanged; Add then drops it as non-finite.
    /// </summary>
    private static double ClampPercentage(double value)
    {
        return Math.Clamp(value, 0d, 100d);
    }

    /// <summary>
    /// Associates a runtime-internal native thread with a metric, sampling its CPU usage as (g)/(h) % CPU Utilisation.
    /// Re-registering the same metric with the same thread is a no-op; re-registering with a different thread
    /// (for example, the first background GC worker thread being created) replaces it.
    /// </summary>
    public void SetMonitoredThread(string metricName, ThreadCpuHandle handle)
    {
        // Takes ownership of handle on every path: it is either stored or disposed.
        lock (_monitoredThreadsLock)
        {
            if (_monitoredThreads.TryGetValue(metricName, out var existing))
            {
                // For the same OS thread, the existing entry keeps its handle and its CPU
                // baseline, and the duplicate handle is disposed.
                if (existing.Handle.OsThreadId == handle.OsThreadId)
                {
                    handle.Dispose();
                    return;
                }
                existing.Handle.Dispose();
            }
            // A new entry starts with no LastCpuTime, so its first sample only sets the baseline.
            _monitoredThreads[metricName] = new MonitoredThread { Handle = handle };
        }
    }

    /// <summary>
    /// The OS thread id underlying a monitored thread, or null if not yet registered
    /// </summary>
    public long? GetMonitoredThreadId(string metricName)
    {
        lock (_monitoredThreadsLock)
        {
            return _monitoredThreads.TryGetValue(metricName, out var monitored) ? monitored.Handle.OsThreadId : null;
        }
    }

    private sealed class MonitoredThread
    {
        /// <summary>
        /// The thread handle used for CPU sampling
        /// </summary>
        public required ThreadCpuHandle Handle { get; init; }

        /// <summary>
        /// The cumulative thread cpu time at the previous sample, or null for the first sample
        /// </summary>
        public TimeSpan? LastCpuTime { get; set; }
    }

    private void AddMetric(SWPerformanceMetric metric)
    {
        // A queue is created on first use of a metric name and is never removed here.
        var gotMetric = _performanceMetrics.TryGetValue(metric.SWMetric, out var metrics);
        if (metrics == null)
        {
            metrics = new ConcurrentQueue<SWPerformanceMetric>();
            _performanceMetrics.TryAdd(metric.SWMetric, metrics);
        }
        metrics.Enqueue(metric);
        // Keeps at most the 60 newest samples per metric, dropping the oldest.
        while (metrics.Count >= 61)
        {
            metrics.TryDequeue(out var _);
        }
    }

    /// <summary>
    /// Return the most recent recorded value of a Performance Metric, identified by its name
    /// </summary>
    /// <param name="metricName"></param>
    /// <returns></returns>
    public decimal? GetLatestPerformanceMetric(string metricName)
    {
        var gotMetric = _performanceMetrics.TryGetValue(metricName, out var metrics);
        if (metrics == null)
        {
            return null;
        }

        // Last throws on an empty queue. Queues are only created in AddMetric, which enqueues
        // straight after creating one.
        return metrics.Last().Value;
    }

    /// <summary>
    /// Return the most recent full performance sample for a Performance Metric, identified by its name.
    /// </summary>
    /// <param name="metricName"></param>
    /// <returns></returns>
    public SWPerformanceMetric? GetLatestPerformanceSample(string metricName)
    {
        var gotMetric = _performanceMetrics.TryGetValue(metricName, out var metrics);
        if (metrics == null)
        {
            return null;
        }

        var latestMetric = metrics.LastOrDefault();
        if (latestMetric == null)
        {
            return null;
        }

        // Returns a copy, so changing the settable properties of the result does not alter the
        // stored history.
        return new SWPerformanceMetric(latestMetric.SWMetric, latestMetric.DateTimeUtc, latestMetric.Value);
    }

    /// <summary>
    /// Return all recorded performance metric values
    /// </summary>
    /// <returns>A dictionary, keyed by the performance metric name, returning a list of all recorded performance metric values, oldest to newest</returns>
    public Dictionary<string, List<decimal>> GetPerformanceMetricsOverTime()
    {
        var names = _performanceMetrics.Select(x => x.Key).OrderBy(y => y).ToList();
        var result = new Dictionary<string, List<decimal>>();
        foreach (var name in names)
        {
            var gotMetrics = _performanceMetrics.TryGetValue(name, out var metrics);
            if (metrics != null)
            {
                // A snapshot of the queue at this moment, oldest first.
                result.TryAdd(name, metrics.Select(x => x.Value).ToList());
            }
        }
        return result;
    }

    private async Task MeasureThreadPoolLatency()
    {
        try
        {
            // Elapsed is read after Stop. It covers the time since the stopwatch was last started,
            // and it accumulates across Start calls unless the stopwatch is reset or restarted.
            _threadPoolStopwatch.Stop();
            var latencyMilliseconds = Convert.ToDecimal(_threadPoolStopwatch.ElapsedMilliseconds);
            AddMetric(new($"ThreadPool (f): Latency (ms)",
                    SWDateTime.UTCNow,
                    latencyMilliseconds
                    )
                );
        }
        catch (Exception exc)
        {
            // Logging failures are swallowed so that this method never faults its task.
            try
            {
                await Logger.Error(exc, "MeasureThreadPoolLatency");
            }
            catch (Exception)
            {

            }
        }
    }

    private readonly IBufferManager _bufferManager;
    private SWBuffer<EventArgs> _performanceMetricsChangedBuffer;
    /// <summary>
    /// Register a method that provides a latest SWPerformanceMetric, this way the PCHealthMonitor can add it
    /// to the PerformanceMetrics that it manages.
    /// </summary>
    /// <param name="method"></param>
    public void RegisterGetHealthMonitorMetricMethod(Func<SWPerformanceMetric> method)
    {
        _registeredHealMonitorMetricMethods.Add(method);
    }
    private List<Func<SWPerformanceMetric>> _registeredHealMonitorMetricMethods = new();

    /// <summary>
    /// Returns the amount of available storage space (in bytes) on the storage drive
    /// containing the application’s runtime directory.
    /// </summary>
    /// <returns>Available free space, in bytes.</returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown if the application drive cannot be determined or is not available.
    /// </exception>
    public long GetAvailableStorageCapacity()
    {
        var drive = GetApplicationDrive();
        return drive.AvailableFreeSpace;
    }

    /// <summary>
    /// Returns the total storage capacity (in bytes) of the storage drive
    /// containing the application’s runtime directory.
    /// </summary>
    /// <returns>Total drive size, in bytes.</returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown if the application drive cannot be determined or is not available.
    /// </exception>
    public long GetTotalStorageCapacity()
    {
        var drive = GetApplicationDrive();
        return drive.TotalSize;
    }

    /// <summary>
    /// Resolves the drive that hosts the application’s base directory.
    /// </summary>
    /// <returns>
    /// The <see cref="DriveInfo"/> instance representing the ready, formatted drive
    /// that contains the application’s runtime filesystem location.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown if the application drive cannot be determined, is missing, or is not ready.
    /// </exception>
    private static DriveInfo GetApplicationDrive()
    {
        var appPath = AppDomain.CurrentDomain.BaseDirectory;

        // Matching is by case-insensitive prefix of the drive's root name. The matching drive
        // with the longest root name is used.
        var drive = DriveInfo.GetDrives()
            .OrderByDescending(d => d.Name.Length)
            .FirstOrDefault(d =>
                appPath.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase));

        // A missing or not-ready drive is reported as InvalidOperationException rather than
        // letting the size properties throw.
        if (drive == null || !drive.IsReady)
        {
            throw new InvalidOperationException(
                "Unable to determine storage capacity.");
        }

        return drive;
    }

    /// <summary>
    /// Gets the max thread pool worker threads, determined at process start up
    /// </summary>
    int _maxTPWorkerThreads = -1;
    /// <summary>
    /// Gets the max thread pool IO threads, determined at process start up
    /// </summary>
    int _maxTPIOThreads = -1;

    /// <summary>
    /// By starting this timer just before we run an operation on a background thread, the
    /// Thread Pool Latency measure is generated in the background (on a thread pool thread) immediately after that operation is run
    /// </summary>
    Stopwatch _threadPoolStopwatch = new();

    SWConcDictionary<string, ConcurrentQueue<SWPerformanceMetric>> _performanceMetrics = new();

    /// <summary>
    /// The most recent diagnostic run UTC time
    /// </summary>
    DateTime _lastDiagnosticRunTime = DateTime.MinValue;

    /// <summary>
    /// Timer driving the periodic diagnostics
    /// </summary>
    private Timer _fiveSecondTimer;

    /// <summary>
    /// Ensures that only one diagnostic test is executed at a time. Diagnostic test methods should asynchronously wait on this semaphore
    /// before performing their work and release the semaphore upon completion.
    /// </summary>
    SemaphoreSlim _diagnosticTestSemaphore = new(1, 1);
}
