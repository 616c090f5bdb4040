using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;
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
    }
}
