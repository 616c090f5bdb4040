using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TEMImage.Shared.Logging;

/// <summary>
/// Records how long each phase of the application startup takes, measured from when the process was
/// started, and reports it to the log once logging is up.
/// </summary>
/// <remarks>
/// Application startup runs in constructors inside <c>ConfigureServices</c>, which resolve while the
/// logging framework is being built. Logging anything through such a logger drops those messages, so
/// the phases are queued instead and reported as soon as a single logger has been created, naming
/// each phase with the time it took.
/// </remarks>
public static class StartupTimeline
{
    // Measured once, the first time a timeline position is needed.
    private static readonly TimeSpan _startToFirstUse = GetTimeSinceProcessStart();
    /// <summary>
    /// Taken together with _startToFirstUse when the class is first used, so both refer to the same
    /// moment.
    /// </summary>
    private static readonly long _firstUseTimestamp = Stopwatch.GetTimestamp();

    /// <summary>
    /// Phases marked before a logger exists; they are logged in order by the next call that has a
    /// logger.
    /// </summary>
    private static readonly ConcurrentQueue<(string Phase, double ElapsedMs)> _unlogged = new();

    /// <summary>
    /// How long the application has been running at this point in time, measured from when the
    /// process was started.
    /// </summary>
    public static TimeSpan SinceProcessStart => _startToFirstUse + Stopwatch.GetElapsedTime(_firstUseTimestamp);

    /// <summary>
    /// Records that a startup phase has completed and how long the application had been running at
    /// that point. Can be called from any thread and before any logger exists. When a logger is used
    /// later, the phases recorded so far are logged too.
    /// </summary>
    /// <param name="phase">The phase which has just completed.</param>
    public static void Mark(string phase)
    {
        // Records the time at the call, not at logging, so a late log still shows when the phase
        // finished.
        _unlogged.Enqueue((phase, ElapsedMs()));
    }

    /// <summary>
    /// Records a phase and logs it and every phase recorded before it.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="phase">The phase which has just completed.</param>
    public static void Mark(ILogger logger, string phase)
    {
        // Queued phases are written before the new one so the log stays in time order.
        while (_unlogged.TryDequeue(out var earlier))
            Write(logger, earlier.Phase, earlier.ElapsedMs);

        Write(logger, phase, ElapsedMs());
    }

    private static void Write(ILogger logger, string phase, double elapsedMs)
    {
        logger.LogInformation("Startup: {Phase} {ElapsedMs} ms after the process started", phase, elapsedMs);
    }

    /// <summary>
    /// Rounded to whole milliseconds, for example 1234.6 ms becomes 1235.
    /// </summary>
    private static double ElapsedMs() => Math.Round(SinceProcessStart.TotalMilliseconds);

    private static TimeSpan GetTimeSinceProcessStart()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // DateTime.Now is compared with StartTime, which is local time too. A clock change can
            // make this negative, so it is clamped to zero.
            var elapsed = DateTime.Now - process.StartTime;
            return elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            // The start time is not always readable, for example inside a container without the
            // process-level privileges. The report is less precise, but still useful.
            return TimeSpan.Zero;
        }
    }
}
