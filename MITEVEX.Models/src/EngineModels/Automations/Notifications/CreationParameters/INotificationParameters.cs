using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters
{
    /// <summary>
    /// Any INotificationParameters property is serialised through NotificationParametersConverter.
    /// </summary>
    [JsonConverter(typeof(NotificationParametersConverter))]
    public interface INotificationParameters
    {
        public NotificationType NotificationType { get; }

        /// <summary>
        /// One line describing where the notification goes.
        /// </summary>
        string GetDisplayString();
    }
}
