using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;
using MITEVEX.Models.EngineModels;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters
{
    /// <summary>
    /// The converter is declared on the interface, so any property typed IActionParameters is read
    /// and written through ActionParametersConverter.
    /// </summary>
    [JsonConverter(typeof(ActionParametersConverter))]
    public interface IActionParameters
    {
        public ActionType ActionType { get; }
        public ApiKeyDTO Account { get; }
        public OrderCreationSource CreationSource { get; }

        /// <summary>
        /// What the action does, for lists ("Limit Order", "Smart TWAP").
        /// </summary>
        string GetActionFriendlyName();

        BuySell GetBuySell();

        string GetDisplaySymbol();

        /// <summary>
        /// One line describing the whole action.
        /// </summary>
        string GetDisplayString();
    }
}
