/*
 * Telegram parameter view model. The first constructor uses the model's Message as the custom
 * message. The second takes a message from the caller and builds the preview from automation
 * parameters, so a blank message falls back to generated text.
 */
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public class TelegramNotificationParametersViewModel : NotificationParametersViewModelBase
    {
        public TelegramNotificationParametersViewModel(TelegramNotificationParameters parameters) : base(parameters,
            parameters.Message)
        {
            UpdateMessagePreview();
        }


        public TelegramNotificationParametersViewModel(MITEVEX.Models.EngineModels.Automations.AutomationParameters automationParameters, string customNotificationMessage,
            TelegramNotificationParameters parameters) : base(parameters, customNotificationMessage)
        {
            UpdateMessagePreview(automationParameters);
        }
    }
}
