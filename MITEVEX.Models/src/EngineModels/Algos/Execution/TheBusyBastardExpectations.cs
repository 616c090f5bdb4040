/*
 * Expected upper, target and lower values keyed by integer; the maps are get-only and start empty.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class TheBusyBastardExpectations : AlgoExpectations
{
    public Dictionary<int, decimal> Upper { get; } = new();
    public Dictionary<int, decimal> Target { get; } = new();
    public Dictionary<int, decimal> Lower { get; } = new();
}
