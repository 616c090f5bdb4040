using Microsoft.Win32.SafeHandles;

using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MITEVEX.Engine.PC
{
    /// <summary>
    /// Reads the accumulated CPU time of a single thread.
    /// </summary>
    public sealed class ThreadCpuHandle : IDisposable
    {
        /// <summary>
        /// Exactly one backend is set per handle, and it decides which branch TryGetCpuTime takes.
        /// </summary>
        private readonly SafeThreadHandle _windowsHandle;
        private readonly uint _macThreadPort;
        private readonly string _linuxStatPath;

        private ThreadCpuHandle(long osThreadId, SafeThreadHandle windowsHandle, uint macThreadPort, string linuxStatPath)
        {
            OsThreadId = osThreadId;
            _windowsHandle = windowsHandle;
            _macThreadPort = macThreadPort;
            _linuxStatPath = linuxStatPath;
        }

        public long OsThreadId { get; }

        /// <summary>
        /// The OS-wide identifier of the calling thread (TID on Linux, the Win32 thread id on Windows,
        /// the pthread thread id on macOS), or <c>null</c> where it cannot be determined.
        /// </summary>
        public static long? GetCurrentOsThreadId()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                    return CpuNativeMethods.GetCurrentThreadId();

                if (OperatingSystem.IsMacOS())
                    return CpuNativeMethods.pthread_threadid_np(IntPtr.Zero, out ulong thread) == 0 ? (long)thread : null;

                if (OperatingSystem.IsLinux())
                {
                    // /proc/thread-self is a symlink whose target is "<pid>/task/<tid>".
                    var target = new FileInfo("/proc/thread-self").LinkTarget;
                    // The file name of "<pid>/task/<tid>" is the tid.
                    if (target is not null && long.TryParse(Path.GetFileName(target), NumberStyles.Integer, CultureInfo.InvariantCulture, out long tid))
                        return tid;
                }
            }
            catch (Exception) { /* best-effort */ }
            return null;
        }

        /// <summary>
        /// Captures a handle for the calling thread, or null where that is unsupported.
        /// The handle is only valid for as long as the calling thread is alive.
        /// </summary>
        public static ThreadCpuHandle? CaptureCurrentThread()
        {
            try
            {
                long? osThreadId = GetCurrentOsThreadId();
                if (osThreadId is null)
                    return null;

                // Open has no macOS branch, so on macOS the Mach port is taken from the calling
                // thread instead.
                if (OperatingSystem.IsMacOS())
                {
                    uint port = CpuNativeMethods.pthread_mach_thread_np(CpuNativeMethods.pthread_self());
                    return port == 0 ? null : new ThreadCpuHandle(osThreadId.Value, windowsHandle: null, macThreadPort: port, linuxStatPath: null);
                }

                return Open(osThreadId.Value);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Opens a handle by OS-wide thread id, or null where that is unsupported.
        /// </summary>
        public static ThreadCpuHandle? Open(long osThreadId)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // A failed open still returns a SafeThreadHandle, which is disposed before
                    // returning null.
                    SafeThreadHandle handle = CpuNativeMethods.OpenThread(CpuNativeMethods.THREAD_QUERY_LIMITED_INFORMATION, false, (uint)osThreadId);
                    if (handle.IsInvalid)
                    {
                        handle.Dispose();
                        return null;
                    }
                    return new ThreadCpuHandle(osThreadId, handle, 0, null);
                }

                if (OperatingSystem.IsLinux())
                {
                    // Only existence is checked here. The stat file is read again on every
                    // TryGetCpuTime.
                    string path = $"/proc/self/task/{osThreadId.ToString(CultureInfo.InvariantCulture)}/stat";
                    return File.Exists(path) ? new ThreadCpuHandle(osThreadId, null, 0, path) : null;
                }
            }
            catch (Exception) { /* best-effort */ }

            return null;
        }

        /// <summary>
        /// Returns the thread's total CPU time, or false when it can no longer be read.
        /// </summary>
        public bool TryGetCpuTime(out TimeSpan cpuTime)
        {
            cpuTime = TimeSpan.Zero;
            try
            {
                if (_windowsHandle is not null)
                {
                    if (_windowsHandle.IsClosed || !CpuNativeMethods.GetThreadTimes(_windowsHandle, out _, out _, out long kernel, out long user))
                        return false;
                    // GetThreadTimes reports 100-ns units, the same unit as TimeSpan ticks.
                    // Example: kernel 20,000,000 plus user 30,000,000 gives 5 s.
                    cpuTime = TimeSpan.FromTicks(kernel + user);
                    return true;
                }

                if (_macThreadPort != 0)
                {
                    int count = CpuNativeMethods.THREAD_BASIC_INFO_WORDS;
                    var info = new int[CpuNativeMethods.THREAD_BASIC_INFO_WORDS];
                    if (CpuNativeMethods.thread_info(_macThreadPort, CpuNativeMethods.THREAD_BASIC_INFO_FLAVOR, info, ref count) != 0)
                        return false;
                    // user_time{seconds,microseconds} then system_time{seconds,microseconds}.
                    long microseconds = (long)info[0] * 1_000_000 + info[1] + (long)info[2] * 1_000_000 + info[3];
                    // Example: user 1 s 500,000 µs plus system 0 s 250,000 µs gives 1,750,000 µs.
                    // The long casts keep the seconds multiplication from overflowing int.
                    cpuTime = TimeSpan.FromMicroseconds(microseconds);
                    return true;
                }

                if (_linuxStatPath is not null)
                    return LinuxProc.TryReadThreadCpuTime(_linuxStatPath, out cpuTime);
            }
            catch (Exception) { /* best-effort */ }

            return false;
        }

        /// <summary>
        /// Only the Windows handle owns a resource to release. The Mach port and the Linux path are
        /// left as they are.
        /// </summary>
        public void Dispose() => _windowsHandle?.Dispose();
    }

    /// <summary>
    /// Machine-wide CPU time. Values are only meaningful as a difference between two reads.
    /// </summary>
    public readonly record struct MachineCpuTimes(ulong Busy, ulong Total, ulong Steal);

    public static class MachineCpuReader
    {
        /// <summary>
        /// The host port is obtained once, on first use, and reused for every read.
        /// </summary>
        private static readonly Lazy<uint> _macHostPort = new(() => CpuNativeMethods.mach_host_self());

        public static bool TryRead(out MachineCpuTimes times)
        {
            times = default;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // kernel time includes idle time, so busy = kernel time + user time - idle time.
                    if (!CpuNativeMethods.GetSystemTimes(out long idle, out long kernel, out long user))
                        return false;
                    // Example: idle 60, kernel 80, user 40 give total 120 and busy 60. Steal is
                    // always 0 outside Linux.
                    ulong total = (ulong)kernel + (ulong)user;
                    times = new MachineCpuTimes(total - (ulong)idle, total, 0UL);
                    return true;
                }

                if (OperatingSystem.IsLinux())
                    return LinuxProc.TryReadMachineCpuTimes(out times);

                if (OperatingSystem.IsMacOS())
                {
                    int count = CpuNativeMethods.CPU_STATE_MAX;
                    var ticks = new uint[CpuNativeMethods.CPU_STATE_MAX];
                    if (CpuNativeMethods.host_statistics(_macHostPort.Value, CpuNativeMethods.HOST_CPU_LOAD_INFO, ticks, ref count) != 0)
                        return false;
                    // Busy is user + system + nice, and total adds idle. The uint tick counts are
                    // widened before summing.
                    ulong busy = (ulong)ticks[CpuNativeMethods.CPU_STATE_USER] + (ulong)ticks[CpuNativeMethods.CPU_STATE_SYSTEM] + ticks[CpuNativeMethods.CPU_STATE_NICE];
                    times = new MachineCpuTimes(busy, busy + ticks[CpuNativeMethods.CPU_STATE_IDLE], 0UL);
                    return true;
                }
            }
            catch (Exception) { /* best-effort */ }
            return false;
        }
    }

    /// <summary>
    /// Tracks the CPU consumed by the threads of the current process whose name
    /// matches a prefix.
    /// </summary>
    public sealed class NamedThreadCpuTracker : IDisposable
    {
        private sealed class TrackedThread
        {
            public required ThreadCpuHandle Handle { get; init; }
            public TimeSpan LastCpuTime { get; set; }
        }

        private readonly string[] _namePrefixes;
        /// <summary>
        /// Keyed by OS thread id. Plain dictionaries without locking, so calls must not run
        /// concurrently.
        /// </summary>
        private readonly Dictionary<long, TrackedThread> _tracked = [];
        private readonly Dictionary<long, bool> _nameMatchCache = [];
        private bool _initialised;

        public NamedThreadCpuTracker(params string[] namePrefixes)
        {
            _namePrefixes = namePrefixes;
        }

        /// <summary>
        /// macOS is excluded because Open returns null there, so no thread could ever be tracked.
        /// </summary>
        public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

        public int MatchingThreadCount => _tracked.Count;

        /// <summary>
        /// Reads the CPU time consumed by matching threads since the previous read.
        /// Returns false on the first read, which only establishes the baseline.
        /// </summary>
        public bool TrySampleCpuDelta(out TimeSpan cpuDelta)
        {
            cpuDelta = TimeSpan.Zero;
            if (!IsSupported)
                return false;

            var liveThreadIds = new HashSet<long>();
            // ProcessThread.Id is the OS thread id, the same key that Open and the caches use.
            using (Process process = Process.GetCurrentProcess())
            {
                foreach (ProcessThread thread in process.Threads)
                    using (thread)
                        liveThreadIds.Add(thread.Id);
            }

            // Thread ids get reused, so drop cached names for ids no longer alive.
            foreach (long goneId in _nameMatchCache.Keys.Where(id => !liveThreadIds.Contains(id)).ToList())
                _nameMatchCache.Remove(goneId);

            // Retire threads that exited: fold in whatever CPU they had before they went away.
            foreach (KeyValuePair<long, TrackedThread> kvp in _tracked.Where(kvp => !liveThreadIds.Contains(kvp.Key)).ToList())
            {
                // Retired threads are counted only after the baseline exists. The comparison keeps
                // the delta from ever going negative.
                if (_initialised && kvp.Value.Handle.TryGetCpuTime(out TimeSpan lastKnown) && lastKnown > kvp.Value.LastCpuTime)
                    cpuDelta += lastKnown - kvp.Value.LastCpuTime;
                kvp.Value.Handle.Dispose();
                _tracked.Remove(kvp.Key);
            }

            foreach (long threadId in liveThreadIds)
            {
                // A name lookup happens once per live id and is retried only while the name cannot
                // be read.
                if (!_nameMatchCache.TryGetValue(threadId, out bool matches))
                {
                    string? name = TryGetThreadName(threadId);
                    matches = name is not null && _namePrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));
                    // Cache a definitive answer; retry naming next sample otherwise.
                    if (name is not null)
                        _nameMatchCache[threadId] = matches;
                }
                if (!matches)
                    continue;

                if (_tracked.TryGetValue(threadId, out TrackedThread? tracked))
                {
                    if (tracked.Handle.TryGetCpuTime(out TimeSpan current))
                    {
                        // A reading that has not grown adds nothing, but still becomes the new
                        // baseline.
                        if (current > tracked.LastCpuTime)
                            cpuDelta += current - tracked.LastCpuTime;
                        tracked.LastCpuTime = current;
                    }
                    continue;
                }

                ThreadCpuHandle? handle = ThreadCpuHandle.Open(threadId);
                if (handle is null || !handle.TryGetCpuTime(out TimeSpan initial))
                {
                    handle?.Dispose();
                    continue;
                }

                // A thread that appears mid-run has spent its CPU since its birth within this window.
                if (_initialised)
                    cpuDelta += initial;
                _tracked[threadId] = new TrackedThread { Handle = handle, LastCpuTime = initial };
            }

            // Returns false exactly on the first call, when cpuDelta is always zero.
            bool hasBaseline = _initialised;
            _initialised = true;
            return hasBaseline;
        }

        private static string? TryGetThreadName(long osThreadId)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using SafeThreadHandle handle = CpuNativeMethods.OpenThread(CpuNativeMethods.THREAD_QUERY_LIMITED_INFORMATION, false, (uint)osThreadId);
                    if (handle.IsInvalid)
                        return null;
                    // A negative HRESULT means failure. The returned buffer is freed with
                    // LocalFree even if marshalling throws.
                    if (CpuNativeMethods.GetThreadDescription(handle, out IntPtr pointer) < 0 || pointer == IntPtr.Zero)
                        return null;
                    try
                    {
                        string? name = Marshal.PtrToStringUni(pointer);
                        return string.IsNullOrEmpty(name) ? null : name;
                    }
                    finally
                    {
                        CpuNativeMethods.LocalFree(pointer);
                    }
                }

                if (OperatingSystem.IsLinux())
                {
                    // The comm file ends in a newline. Linux truncates thread names to 15
                    // characters, so a longer prefix never matches there.
                    string name = File.ReadAllText($"/proc/self/task/{osThreadId.ToString(CultureInfo.InvariantCulture)}/comm").TrimEnd('\n');
                    return string.IsNullOrEmpty(name) ? null : name;
                }
            }
            catch (Exception) { /* best-effort */ }

            return null;
        }

        public void Dispose()
        {
            foreach (TrackedThread tracked in _tracked.Values)
                tracked.Handle.Dispose();
            _tracked.Clear();
        }
    }
}
