/*
 * Display states of an algorithm; None (0) is the unset default.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    public enum AlgorithmDisplayState
    {
        None = 0,
        Displayed = 1,
        Archived = 2,
        Delete = 3
    }
}
