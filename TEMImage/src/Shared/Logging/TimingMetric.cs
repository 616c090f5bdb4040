using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TEMImage.Shared.Logging;

/// <summary>
/// Describes a single measured operation, the way it is logged and the level of the measurement.
/// <para>
/// The message is written once, as a definition, rather than being composed of several parts later
/// on. The feature and the operation are its identity: whoever changes the logging sees the whole
/// wording where it is defined, instead of picking fragments apart in several places.
/// </para>
/// </summary>
/// <remarks>
/// A metric holds no state, so one instance can measure any number of threads at the same time.
/// Measuring with <see cref="Start"/> does not allocate, and logging a <see cref="OperationTiming"/>
/// does not either, unless the logger is enabled at the level of the measurement.
/// </remarks>
public sealed class TimingMetric
{
    /// <summary>
    /// Creates the definition of a measured operation.
    /// </summary>
    /// <param name="feature">The feature the operation belongs to.</param>
    /// <param name="operation">The name of the operation, as it is read back later.</param>
    /// <param name="message">
    /// What the measured scope does or covers, in a form read after the fact: present perfect for a
    /// single step, present continuous (-ing) for a whole sequence.
    /// </param>
    /// <param name="level">The level at which the duration is logged. Defaults to debug.</param>
    /// <param name="warnAfter">
    /// The duration from which a measurement is logged at <see cref="LogLevel.Warning"/>, whatever its
    /// level says, with its duration and this duration appended to the message. <c>null</c> never
    /// warns.
    /// </param>
    public TimingMetric(string feature, string operation, string message, LogLevel level = LogLevel.Debug, TimeSpan? warnAfter = null)
    {
        // Empty names would produce templates without a message, so they are rejected early.
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        Feature = feature;
        Operation = operation;
        Message = message;
        Level = level;
        WarnAfter = warnAfter;

        // One for the normal case, one which also names the limit for the slow one.
        Template = $"{message} in {{ElapsedMs}} ms";
        // The slow template keeps the normal wording and appends the limit, so both forms are
        // found by the same search.
        SlowTemplate = $"{message} in {{ElapsedMs}} ms, longer than the expected {{WarnAfterMs}} ms";
    }

    /// <summary>
    /// The feature the operation belongs to.
    /// </summary>
    public string Feature { get; }

    /// <summary>
    /// The name of the operation, for example <c>ApplyingProcessing</c>.
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// What the measured scope does or covers, in a form read after the fact.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// The level at which the measurement is logged.
    /// </summary>
    public LogLevel Level { get; }

    /// <summary>
    /// The duration from which a measurement is logged at <see cref="LogLevel.Warning"/>, whatever
    /// its level says. <c>null</c> never warns.
    /// </summary>
    public TimeSpan? WarnAfter { get; }

    internal string Template { get; }

    internal string SlowTemplate { get; }

    /// <summary>
    /// Starts measuring the operation.
    /// </summary>
    /// <returns>The running measurement.</returns>
    public OperationTiming Start() => new(this, Stopwatch.GetTimestamp());
}
