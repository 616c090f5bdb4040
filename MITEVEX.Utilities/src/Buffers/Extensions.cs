/*
 * Formats a BufferStatus as a single line of fields joined by " : ", in seven variants that differ
 * only in which field is moved to the front. The remaining fields keep a fixed order: name,
 * configuration, length, average runtime, throughput, percent used, discard flag and time. Numbers
 * are zero-padded to fixed widths, so lines of the same variant line up in columns.
 */
using MITEVEX.Models.DTO.System;

namespace MITEVEX.Utilities.Buffers;

public static class Extensions
{
    public static string DisplayNameFirst(this BufferStatus bufferStatus)
    {
        // Worked example: Length 42 under D6 prints "000042", AvgRuntime 12.6 under "000000"
        // rounds to "000013", and PercentUsed 37.26 under "0.0" prints "37.3". D6 only accepts
        // integral values, so Length and ThroughputInLastMinute must stay integer types or
        // formatting throws. HH:mm:ss.fff is a 24-hour clock with milliseconds and no date.
        return $"{bufferStatus.Name} : {bufferStatus.Configuration} : {bufferStatus.Length:D6} : {bufferStatus.AvgRuntime:000000}ms : {bufferStatus.ThroughputInLastMinute:D6}/min : {bufferStatus.PercentUsed:0.0}% : {bufferStatus.DiscardWork} : {bufferStatus.UTCTimeWhenActionRan:HH:mm:ss.fff}";
    }
    
    public static string DisplayLengthFirst(this BufferStatus bufferStatus)
    {
        return $"{bufferStatus.Length:D6} : {bufferStatus.Name} : {bufferStatus.Configuration} : {bufferStatus.AvgRuntime:000000}ms : {bufferStatus.ThroughputInLastMinute:D6}/min : {bufferStatus.PercentUsed:0.0}% : {bufferStatus.DiscardWork} : {bufferStatus.UTCTimeWhenActionRan:HH:mm:ss.fff}";
    }

    public static string DisplayAvgRuntimeFirst(this BufferStatus bufferStatus)
    {
        return $"{bufferStatus.AvgRuntime:000000}ms : {bufferStatus.Name} : {bufferStatus.Configuration} : {bufferStatus.Length:D6} : {bufferStatus.ThroughputInLastMinute:D6}/min : {bufferStatus.PercentUsed:0.0}% : {bufferStatus.DiscardWork} : {bufferStatus.UTCTimeWhenActionRan:HH:mm:ss.fff}";
    }
    
    public static string DisplayThroughputFirst(this BufferStatus bufferStatus)
    {
        return $"{bufferStatus.ThroughputInLastMinute:D6}/min : {bufferStatus.Name} : {bufferStatus.Configuration} : {bufferStatus.Length:D6} : {bufferStatus.AvgRuntime:000000}ms : {bufferStatus.PercentUsed:0.0}% : {bufferStatus.DiscardWork} : {bufferStatus.UTCTimeWhenActionRan:HH:mm:ss.fff}";
    }
    
    public static string DisplayPercentUsedFirst(this BufferStatus bufferStatus)
    {
        return $"{bufferStatus.PercentUsed:0.0}% : {bufferStatus.Name} : {bufferStatus.Configuration} : {bufferStatus.Length:D6} : {bufferStatus.AvgRuntime:000000}ms : {bufferStatus.ThroughputInLastMinute:D6}/min : {bufferStatus.DiscardWork} : {bufferStatus.UTCTimeWhenActionRan:HH:mm:ss.fff}";
    }

    public static string DisplayDiscardWorkFirst(this BufferStatus bufferStatus)
    {
        // DiscardWork has no format specifier, so it prints with its default ToString.
        return $"{bufferStatus.DiscardWork} : {bufferStatus.Name} : {bufferStatus.Configuration} : {bufferStatus.Length:D6} : {bufferStatus.AvgRuntime:000000}ms : {bufferStatus.ThroughputInLastMinute:D6}/min : {bufferStatus.PercentUsed:0.0}% : {bufferStatus.UTCTimeWhenActionRan:HH:mm:ss.fff}";
    }
    
    public static string DisplayUTCTimeWhenActionRanFirst(this BufferStatus bufferStatus)
    {
        return $"{bufferStatus.UTCTimeWhenActionRan:HH:mm:ss.fff} : {bufferStatus.Name} : {bufferStatus.Configuration} : {bufferStatus.Length:D6} : {bufferStatus.AvgRuntime:000000}ms : {bufferStatus.ThroughputInLastMinute:D6}/min : {bufferStatus.PercentUsed:0.0}% : {bufferStatus.DiscardWork}";
    }
}
