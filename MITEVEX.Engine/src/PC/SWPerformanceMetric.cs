namespace MITEVEX.Engine.PC;

/// <summary>
/// A performance metric captured by the health monitor
/// </summary>
public class SWPerformanceMetric
{
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="sWMetric"></param>
    /// <param name="dateTimeUtc"></param>
    /// <param name="value"></param>
    public SWPerformanceMetric(string sWMetric, DateTime dateTimeUtc, decimal value)
    {
        SWMetric = sWMetric;
        DateTimeUtc = dateTimeUtc;
        Value = value;
    }

    /// <summary>
    /// SWMetric is the name each history is keyed by. These properties are settable, so the monitor
    /// returns copies of stored samples.
    /// </summary>
    public string SWMetric { get; set; }
    public DateTime DateTimeUtc { get; set; }
    public decimal Value { get; set; }
}
