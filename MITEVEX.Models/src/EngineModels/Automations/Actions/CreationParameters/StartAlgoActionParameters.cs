/*
 * Parameters for an automation action that starts an execution algo on an account; the display
 * text comes from the algo name and its parameters.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;

using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;

public class StartAlgoActionParameters: IActionParameters
{
    public ActionType ActionType => ActionType.StartAlgo;

    public required ExecutionAlgoParameters AlgoParameters { get; init; }
    public required ExecutionAlgoName ExecutionAlgoName { get; init; }
    public required ApiKeyDTO Account { get; init; }
    /// <summary>
    /// Unlike the order action, CreationSource is set directly here rather than read from the
    /// wrapped request.
    /// </summary>
    public OrderCreationSource CreationSource { get; init; }

    public string GetActionFriendlyName() => ExecutionAlgoName.SeparateOnCapitalLetters();

    public BuySell GetBuySell() => AlgoParameters.BuySell;

    public string GetDisplaySymbol() => AlgoParameters.SymbolSW;

    /// <summary>
    /// BuySell already reflects the sign of TotalOrderQuantity, so a quantity of -2 displays as
    /// "Sell 2".
    /// </summary>
    public string GetDisplayString() =>
        $"{GetActionFriendlyName()}: {GetBuySell()} {Math.Abs(AlgoParameters.TotalOrderQuantity)} {AlgoParameters.SymbolSW} on {Account?.AccountName}";
}
