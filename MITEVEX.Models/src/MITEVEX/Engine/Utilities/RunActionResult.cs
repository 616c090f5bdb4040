namespace MITEVEX.Engine.Utilities;

/// <summary>
/// The outcome of one run of an automation action. The typed form keeps the action's result and the
/// last state it reported.
/// </summary>
public abstract class RunActionResult
{
    public DateTime RunDateTimeUTC { get; set; } = DateTime.UtcNow;

    public abstract object? GetLastKnownState();
}

public class RunActionResult<TResult, TState> : RunActionResult
{
    public TResult? Result { get; set; }
    public TState? LastKnownState { get; set; }

    public override object? GetLastKnownState() => LastKnownState;
}
