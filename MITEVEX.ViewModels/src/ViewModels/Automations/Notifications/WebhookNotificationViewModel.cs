/*
 * Wraps a webhook notification model for display and swaps in a new parameters view model, with
 * its own preview, whenever Update receives a newer webhook model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.EngineModels.Automations.Notifications;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public partial class WebhookNotificationViewModel : NotificationViewModelBase
    {
        private WebhookNotificationParametersViewModel _notificationParametersViewModel;

        public WebhookNotificationParametersViewModel NotificationParametersViewModel
        {
            get => _notificationParametersViewModel;
            private set => SetProperty(ref _notificationParametersViewModel, value);
        }

        public WebhookNotificationViewModel(WebhookNotificationModel model) : base(model)
        {
            NotificationParametersViewModel = new WebhookNotificationParametersViewModel(model.Parameters);
        }

        public override void Update(NotificationModelBase model)
        {
            // Any non-webhook model returns early, so LatestModel and the parameters view model
            // stay as they were.
            if (model is not WebhookNotificationModel webhookNotificationModel) return;
            LatestModel = webhookNotificationModel;
            // Replacing the whole parameters view model raises one change notification that lets
            // bindings pick up the new URL and preview.
            NotificationParametersViewModel
                = new WebhookNotificationParametersViewModel(webhookNotificationModel.Parameters);
        }
    }
}
