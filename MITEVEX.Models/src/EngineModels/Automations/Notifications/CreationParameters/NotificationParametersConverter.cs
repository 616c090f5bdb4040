/*
 * Converts notification parameters to and from JSON by way of TypeNameJsonConverter, adding
 * nothing.
 */
namespace MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

public class NotificationParametersConverter : TypeNameJsonConverter<INotificationParameters>
{
}
