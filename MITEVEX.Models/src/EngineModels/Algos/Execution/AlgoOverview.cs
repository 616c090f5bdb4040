/*
 * Summarises one algo for display and lookups by copying its info, parameters and feedback from a
 * session algo; two flags derived from Info are written to JSON under fixed names.
 */
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class AlgoOverview
{
    public int SerialisedHash { get; set; }
    [JsonPropertyName(nameof(MayHaveUnfilledOrders))]
    [JsonInclude]
    public bool MayHaveUnfilledOrders => Info.HadUnfilledOrders;
    [JsonPropertyName(nameof(IsArchived))]
    [JsonInclude]
    public bool IsArchived => Info.DisplayState == AlgorithmDisplayState.Archived;

    [JsonConstructor]
    public AlgoOverview() { }

    public AlgoOverview(ISessionAlgo historicAlgo) {
        Info = historicAlgo.GetAlgoInfo();
        Params = historicAlgo.GetParamsBase();
        Feedback = historicAlgo.GetFeedbackBase();
    }

    public AlgoInfoDTO Info { get; set; }
    public ExecutionAlgoParameters Params { get; init; }
    public ExecutionAlgoFeedbackDTO Feedback { get; init; }

    public bool ManagesClientOrderId(string clientOrderId)
    {
        // Null or empty ids are turned away before the lookup in Info's order id map.
        if (string.IsNullOrEmpty(clientOrderId))
        {
            return false;
        }

        return Info.UniqueOrderIds.ContainsKey(clientOrderId);
    }

    public void SetUnfilledOrdersFlag(bool hasUnfilledOrders)
    {
        // Writes into Info, the object MayHaveUnfilledOrders reads, so the flag changes at once.
        Info.HadUnfilledOrders = hasUnfilledOrders;
    }
}
