/*
 * Converts condition parameters to and from JSON by way of TypeNameJsonConverter, adding nothing
 * of its own.
 */
namespace MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;

public class ConditionParametersConverter : TypeNameJsonConverter<IConditionParameters>
{
}
