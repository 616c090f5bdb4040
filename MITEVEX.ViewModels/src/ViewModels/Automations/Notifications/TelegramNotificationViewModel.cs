/*
 * Wraps a Telegram notification model for display and builds a fresh parameters view model, and
 * with it a fresh message preview, each time Update receives a newer Telegram model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.EngineModels.Automations.Notifications;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public partial class TelegramNotificationViewModel : NotificationViewModelBase
    {
        private TelegramNotificationParametersViewModel _notificationParametersViewModel;

        public TelegramNotificationParametersViewModel NotificationParametersViewModel
        {
            get => _notificationParametersViewModel;
            private set => SetProperty(ref _notificationParametersViewModel, value);
        }

        public TelegramNotificationViewModel(TelegramNotificationModel model) : base(model)
        {
            NotificationParametersViewModel = new TelegramNotificationParametersViewModel(model.Parameters);
        }

        public override void Update(NotificationModelBase model)
        {
            // Models of any other type are ignored, so LatestModel and the parameters view model
            // stay unchanged.
            if (model is not TelegramNotificationModel telegramNotificationModel) return;
            LatestModel = telegramNotificationModel;
            // The old parameters view model is replaced, not changed in place, so the private
            // setter raises a change and bindings show the new preview.
            NotificationParametersViewModel
                = new TelegramNotificationParametersViewModel(telegramNotificationModel.Parameters);
        }
    }
}
