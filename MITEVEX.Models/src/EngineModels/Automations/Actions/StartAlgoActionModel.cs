/*
 * Stored automation action that starts an algo, keeping its creation parameters and each run's
 * result keyed by guid.
 */
using MITEVEX.Engine.Utilities;

using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Automations.Actions;

public class StartAlgoActionModel : ActionModelBase
{
    public override ActionType ActionType => ActionType.StartAlgo;

    [JsonIgnore]
    public override IActionParameters ParameterBase => Parameters;
    public required StartAlgoActionParameters Parameters { get; init; }


    [JsonIgnore]
    override public List<RunActionResult> ActionResults => StartAlgoActionResults.Values.Cast<RunActionResult>().ToList();

    public SWConcDictionary<Guid, RunActionResult<AlgoCreationFeedback, AlgorithmState>> StartAlgoActionResults { get; init; } = new();

    override public void ResetActionHistory()
    {
        // Clearing the dictionary also empties ActionResults, which is built from it.
        StartAlgoActionResults.Clear();
    }

}
