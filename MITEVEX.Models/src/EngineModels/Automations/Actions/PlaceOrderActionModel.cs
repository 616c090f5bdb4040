using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.TradingFeedback;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Automations.Actions;

/// <summary>
/// Places an order as an automation action. Results are kept per run, each with the placement
/// feedback and the order's last known state.
/// </summary>
public class PlaceOrderActionModel : ActionModelBase
{
    public override ActionType ActionType => ActionType.PlaceOrder;

    [JsonIgnore]
    public override IActionParameters ParameterBase => Parameters;
    public required PlaceOrderActionParameters Parameters { get; init; }

    [JsonIgnore]
    public override List<RunActionResult> ActionResults => PlaceOrderActionResults.Values.Cast<RunActionResult>().ToList();

    public SWConcDictionary<Guid, RunActionResult<SWPlaceOrderFeedback, OrderState>> PlaceOrderActionResults { get; init; } = new();

    public override void ResetActionHistory()
    {
        PlaceOrderActionResults.Clear();
    }
}
