/*
 * JSON converter for IActionParameters; all its behaviour comes from TypeNameJsonConverter.
 */
namespace MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;

public class ActionParametersConverter : TypeNameJsonConverter<IActionParameters>
{
}
