/*
 * ClosePositionAlgoParamsConverter reads a stored close configuration back as this type when it
 * has no ChaseAggressionLevel.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution;

/// <summary>
/// Close with SmartTWAP over TotalTimeSpanInSeconds, allowing Deviation (0.05 is 5 %).
/// </summary>
public class ClosePositionWithTWAPConfiguration : ClosePositionWithAlgoConfiguration
{
    public ClosePositionWithTWAPConfiguration(ExecutionAlgoName executionAlgoName, string displayName, Guid guid, decimal deviation, int totalTimeSpanInSeconds)
        : base(executionAlgoName, displayName, guid)
    {
        // Deviation and the time span are set only through the constructor and are read-only
        // afterwards.
        Deviation = deviation;
        TotalTimeSpanInSeconds = totalTimeSpanInSeconds;
    }

    public decimal Deviation { get; }
    public int TotalTimeSpanInSeconds { get; }
}
