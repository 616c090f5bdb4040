namespace MITEVEX.Models.DTO.Algo.Execution;

/// <summary>
/// The feedback every execution algo kind reports; the kinds extend it with their own counters.
/// </summary>
public interface IExecutionAlgoFeedback
{
}
