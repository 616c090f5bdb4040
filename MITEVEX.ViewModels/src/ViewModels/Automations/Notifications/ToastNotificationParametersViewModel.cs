/*
 * Toast parameter view model. The first constructor uses ToastMessage as the custom message. The
 * second takes a message from the caller and builds the preview from automation parameters,
 * falling back to generated text when the message is blank.
 */
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public class ToastNotificationParametersViewModel : NotificationParametersViewModelBase
    {
        public ToastNotificationParametersViewModel(ToastNotificationParameters parameters) : base(parameters,
            parameters.ToastMessage)
        {
            UpdateMessagePreview();
        }

        public ToastNotificationParametersViewModel(MITEVEX.Models.EngineModels.Automations.AutomationParameters automationParameters, string customNotificationMessage,
            ToastNotificationParameters parameters) : base(parameters, customNotificationMessage)
        {
            UpdateMessagePreview(automationParameters);
        }
    }
}
