using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Automations.Actions;

/// <summary>
/// One action of an automation and the results of its runs. Saved and sent as its concrete kind.
/// </summary>
[JsonDerivedType(typeof(StartAlgoActionModel), nameof(StartAlgoActionModel))]
[JsonDerivedType(typeof(PlaceOrderActionModel), nameof(PlaceOrderActionModel))]
public abstract class ActionModelBase
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public abstract ActionType ActionType { get; }
    public abstract IActionParameters ParameterBase { get; }
    public abstract List<RunActionResult> ActionResults { get; }
    public abstract void ResetActionHistory();

    public string GetActionFriendlyName() => ParameterBase.GetActionFriendlyName();

    public BuySell GetBuySell() => ParameterBase.GetBuySell();

    public string GetDisplaySymbol() => ParameterBase.GetDisplaySymbol();
}
