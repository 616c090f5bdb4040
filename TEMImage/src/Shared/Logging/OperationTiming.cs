using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TEMImage.Shared.Logging;

/// <summary>
/// A running measurement of a <see cref="TimingMetric"/>. Logs how long the measured scope took, and
/// at which level that duration says it should be logged. Starting and reading a timing is
/// allocation-free: a started timing is a stopwatch reading, and the values are only rendered when
/// the logger is enabled at the measured level.
/// </summary>
public readonly struct OperationTiming
{
    /// <summary>
    /// A Stopwatch timestamp, only meaningful when compared with Stopwatch.GetElapsedTime.
    /// </summary>
    private readonly long _startTimestamp;

    internal OperationTiming(TimingMetric metric, long startTimestamp)
    {
        Metric = metric;
        _startTimestamp = startTimestamp;
    }

    /// <summary>
    /// The metric the duration of which is measured.
    /// </summary>
    public TimingMetric Metric { get; }

    /// <summary>
    /// The time elapsed between starting the measurement and now.
    /// </summary>
    public TimeSpan Elapsed => Metric is null
        ? TimeSpan.Zero
        : Stopwatch.GetElapsedTime(_startTimestamp);

    /// <summary>
    /// <see cref="Elapsed"/> in milliseconds, with one decimal, as a number.
    /// </summary>
    public double ElapsedMs => ToMilliseconds(Elapsed);

    /// <summary>
    /// Writes the measurement to the logger, using the metric's template with one decimal for the
    /// measured time. When <see cref="TimingMetric.WarnAfter"/> is exceeded, the message remains the
    /// same and the suffix is appended. Nothing is rendered when the logger is disabled at the
    /// measured level.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public void Log(ILogger logger)
    {
        // A slow measurement adds the limit as the last argument, matching the {WarnAfterMs}
        // placeholder at the end of SlowTemplate.
        if (ShouldWrite(logger, out var elapsedMs, out var isSlow))
            Write(logger, isSlow, isSlow ? [elapsedMs, WarnAfterMs] : [elapsedMs]);
    }

    /// <summary>
    /// Writes the measurement with one extra argument for the metric's <c>{...}</c> template
    /// parameter. Nothing is rendered when the logger is disabled at the measured level.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="arg0">The value of the first template parameter.</param>
    public void Log<T0>(ILogger logger, T0 arg0)
    {
        if (ShouldWrite(logger, out var elapsedMs, out var isSlow))
            Write(logger, isSlow, isSlow ? [arg0, elapsedMs, WarnAfterMs] : [arg0, elapsedMs]);
    }

    /// <summary>
    /// Writes the measurement with two extra arguments. Nothing is rendered when the logger is
    /// disabled at the measured level.
    /// </summary>
    public void Log<T0, T1>(ILogger logger, T0 arg0, T1 arg1)
    {
        if (ShouldWrite(logger, out var elapsedMs, out var isSlow))
            Write(logger, isSlow, isSlow ? [arg0, arg1, elapsedMs, WarnAfterMs] : [arg0, arg1, elapsedMs]);
    }

    /// <summary>
    /// Writes the measurement with three extra arguments. Nothing is rendered when the logger is
    /// disabled at the measured level.
    /// </summary>
    public void Log<T0, T1, T2>(ILogger logger, T0 arg0, T1 arg1, T2 arg2)
    {
        if (ShouldWrite(logger, out var elapsedMs, out var isSlow))
            Write(logger, isSlow, isSlow ? [arg0, arg1, arg2, elapsedMs, WarnAfterMs] : [arg0, arg1, arg2, elapsedMs]);
    }

    /// <summary>
    /// Writes the measurement with more than three extra arguments. Nothing is rendered when the
    /// logger is disabled at the measured level.
    /// </summary>
    public void Log(ILogger logger, params object[] args)
    {
        // The extra arguments come first and the elapsed time after them, in the order of the
        // placeholders in the templates.
        if (!ShouldWrite(logger, out var elapsedMs, out var isSlow))
            return;

        // One temp array is the cost of writing with an unknown number of arguments.
        Write(logger, isSlow, isSlow ? [.. args, elapsedMs, WarnAfterMs] : [.. args, elapsedMs]);
    }

    internal static double ToMilliseconds(TimeSpan duration) => Math.Round(duration.TotalMilliseconds, 1);

    /// <summary>
    /// Only read when isSlow is true, which needs WarnAfter to have a value.
    /// </summary>
    private double WarnAfterMs => Metric.WarnAfter.Value.TotalMilliseconds;

    private bool ShouldWrite(ILogger? logger, out double elapsedMs, out bool isSlow)
    {
        // A default struct has no metric; it never logs and reports zero elapsed time.
        if (Metric is null)
        {
            elapsedMs = 0;
            isSlow = false;
            return false;
        }

        var elapsed = Elapsed;
        // Rounded to one decimal before logging, for example 12.345 ms is logged as 12.3.
        elapsedMs = ToMilliseconds(elapsed);

        // Classifies by the caller's own stopwatch, not by the logger's timestamp, so it does not
        // matter how the logging framework measures time.
        isSlow = Metric.WarnAfter is { } warnAfter && elapsed > warnAfter;

        // A slow measurement is checked at Warning, so it still logs when the metric's own level
        // is filtered out.
        return logger is not null && logger.IsEnabled(isSlow ? LogLevel.Warning : Metric.Level);
    }

    private void Write(ILogger logger, bool isSlow, object[] args)
    {
        logger.Log(isSlow ? LogLevel.Warning : Metric.Level, isSlow ? Metric.SlowTemplate : Metric.Template, args);
    }
}
