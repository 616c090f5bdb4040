namespace MITEVEX.Models.EngineModels.Algos.Execution;

/// <summary>
/// A named way to close positions with an algo, offered in the positions menu.
/// </summary>
public abstract class ClosePositionWithAlgoConfiguration
{
    protected ClosePositionWithAlgoConfiguration(ExecutionAlgoName executionAlgoName, string displayName, Guid guid)
    {
        ExecutionAlgoName = executionAlgoName;
        DisplayName = displayName;
        Guid = guid;
    }

    public ExecutionAlgoName ExecutionAlgoName { get; }
    public string DisplayName { get; }
    public Guid Guid { get; }
}
