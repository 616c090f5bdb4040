/*
 * Base for the per-channel notification parameter view models. It keeps the parameters object and
 * a custom message, and turns them into a one-line MessageString for display. Create chooses the
 * concrete subclass from the runtime type of the parameters. Each subclass constructor shown calls
 * UpdateMessagePreview to fill MessageString.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Notifications;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public abstract class NotificationParametersViewModelBase : ViewModelBase
    {
        protected NotificationParametersViewModelBase(INotificationParameters parameters, string customNotificationMessage)
        {
            Parameters = parameters;
            MessageString = string.Empty;
            CustomNotificationMessage = customNotificationMessage;
            _notificationPreviewMessage = string.Empty;
        }

        public INotificationParameters Parameters { get; }

        #region Fields

        private string _messageString;

        #endregion

        #region Properties

        public string MessageString
        {
            get => _messageString;
            set => SetProperty(ref _messageString, value);
        }

        #endregion

        public string CustomNotificationMessage { get; }

        /// <summary>
        /// Toast, Telegram and webhook parameters go through their one-argument constructors, which
        /// build the preview without automation parameters; any other type throws
        /// NotSupportedException.
        /// </summary>
        public static NotificationParametersViewModelBase Create(INotificationParameters parameters)
        {
            return parameters switch
            {
                ToastNotificationParameters tp => new ToastNotificationParametersViewModel(tp),
                TelegramNotificationParameters tg => new TelegramNotificationParametersViewModel(tg),
                WebhookNotificationParameters wb => new WebhookNotificationParametersViewModel(wb),
                _ => throw new NotSupportedException($"Unsupported notification parameters type: {parameters.GetType()}")
            };
        }

        private string _notificationPreviewMessage;


        /// <summary>
        /// A custom message that is null, empty or whitespace falls back to the message built from
        /// automationParameters for this notification type, or to "default" when none are passed.
        /// </summary>
        public void UpdateMessagePreview(AutomationParameters? automationParameters = null)
        {
            if (!string.IsNullOrWhiteSpace(CustomNotificationMessage))
            {
                _notificationPreviewMessage = CustomNotificationMessage;
            }
            else
            {
                _notificationPreviewMessage =
                    automationParameters?.BuildNotificationMessage(Parameters.NotificationType) ?? "default";
            }

            // CRLF is replaced before lone LF and CR, so it becomes one separator rather than two:
            // A, CRLF, B, LF, C gives "A; B; C".
            var forMessagePreview = _notificationPreviewMessage
                .Replace("\r\n", "; ")
                .Replace("\n", "; ")
                .Replace("\r", "; ");
            
            MessageString = forMessagePreview;
        }
    }
}
