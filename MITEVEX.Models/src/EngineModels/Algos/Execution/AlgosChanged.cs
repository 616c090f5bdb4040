/*
 * Pairs an algo overview with the kind of change reported for it.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class AlgosChanged
{
    public AlgoOverview AlgoOverview { get; set; }
    public AlgoChangedType EventType { get; set; }
}
