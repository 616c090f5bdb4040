/*
 * Holds only extern declarations and constants, and no method here checks the platform. Calling
 * one of them on the wrong system fails at the first call with a DllNotFoundException or
 * EntryPointNotFoundException from the runtime, so callers must test the platform first.
 */
using System.Runtime.InteropServices;

namespace MITEVEX.Engine.PC;

/// <summary>
/// The operating-system calls the CPU readers use: kernel32 on Windows, libSystem (pthread and
/// Mach) on macOS and libc on Linux. Each is only called on its own platform.
/// </summary>
internal static class CpuNativeMethods
{
    /// <summary>
    /// This is the access right passed to OpenThread. It is enough for both GetThreadTimes and
    /// GetThreadDescription on the handle that comes back.
    /// </summary>
    public const uint THREAD_QUERY_LIMITED_INFORMATION = 0x0800;

    // thread_basic_info: user and system time as {seconds, microseconds}, then six more ints.
    public const int THREAD_BASIC_INFO_FLAVOR = 3;
    /// <summary>
    /// This is the size of the int array and the count given to thread_info. The two {seconds,
    /// microseconds} pairs plus six ints make 2 × 2 + 6 = 10.
    /// </summary>
    public const int THREAD_BASIC_INFO_WORDS = 10;

    /// <summary>
    /// This flavor makes host_statistics fill one tick counter per CPU state.
    /// </summary>
    public const int HOST_CPU_LOAD_INFO = 3;
    /// <summary>
    /// These are the indexes into the uint array that host_statistics fills. CPU_STATE_MAX (4) is
    /// both the array length and the count passed in.
    /// </summary>
    public const int CPU_STATE_USER = 0;
    public const int CPU_STATE_SYSTEM = 1;
    public const int CPU_STATE_IDLE = 2;
    public const int CPU_STATE_NICE = 3;
    public const int CPU_STATE_MAX = 4;

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    /// <summary>
    /// A SafeThreadHandle releases the handle when it is disposed. SetLastError lets a failed open
    /// be read through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern SafeThreadHandle OpenThread(uint desiredAccess, bool inheritHandle, uint threadId);

    /// <summary>
    /// Each time comes back as a FILETIME count of 100-nanosecond units held in a long.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetThreadTimes(SafeThreadHandle thread, out long creationTime, out long exitTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    /// <summary>
    /// The call returns an HRESULT, not a bool. The string it returns in description must be
    /// released with LocalFree.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern int GetThreadDescription(SafeThreadHandle thread, out IntPtr description);

    [DllImport("kernel32.dll")]
    public static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport("libSystem.dylib")]
    public static extern int pthread_threadid_np(IntPtr thread, out ulong threadId);

    [DllImport("libSystem.dylib")]
    public static extern IntPtr pthread_self();

    [DllImport("libSystem.dylib")]
    public static extern uint pthread_mach_thread_np(IntPtr thread);

    /// <summary>
    /// On entry, count holds the capacity of info in ints; on return, it holds the number of ints
    /// actually filled.
    /// </summary>
    [DllImport("libSystem.dylib")]
    public static extern int thread_info(uint thread, int flavor, int[] info, ref int count);

    [DllImport("libSystem.dylib")]
    public static extern uint mach_host_self();

    [DllImport("libSystem.dylib")]
    public static extern int host_statistics(uint host, int flavor, uint[] info, ref int count);

    [DllImport("libc")]
    public static extern long sysconf(int name);
}
