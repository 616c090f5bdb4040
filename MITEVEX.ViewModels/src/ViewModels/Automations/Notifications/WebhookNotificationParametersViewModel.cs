/*
 * Webhook parameter view model. Body, or a message from the caller, serves as the custom message,
 * and the preview falls back to generated text when it is blank. It also keeps the parameters
 * under their concrete type as WebhookParameters, so callers can read FullURL and Body without
 * casting the base Parameters.
 */
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public class WebhookNotificationParametersViewModel : NotificationParametersViewModelBase
    {
        public WebhookNotificationParameters WebhookParameters { get; }
        public WebhookNotificationParametersViewModel(WebhookNotificationParameters parameters) : base(parameters,
            parameters.Body)
        {
            WebhookParameters = parameters;
            UpdateMessagePreview();
        }

        public WebhookNotificationParametersViewModel(MITEVEX.Models.EngineModels.Automations.AutomationParameters automationParameters, string customWebhookNotificationMessage, WebhookNotificationParameters parameters) : base(parameters,
    customWebhookNotificationMessage)
        {
            WebhookParameters = parameters;
            UpdateMessagePreview(automationParameters);
        }
    }
}
