using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters
{
    /// <summary>
    /// Any IConditionParameters property is serialised through ConditionParametersConverter.
    /// </summary>
    [JsonConverter(typeof(ConditionParametersConverter))]
    public interface IConditionParameters
    {
        public ConditionType ConditionType { get; }

        /// <summary>
        /// One line describing the condition, used in notification messages.
        /// </summary>
        string GetShortMessage();
    }
}
