/*
 * Wraps a toast notification model for display and rebuilds its parameters view model, and so its
 * preview, whenever Update receives another toast model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.EngineModels.Automations.Notifications;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public partial class ToastNotificationViewModel : NotificationViewModelBase
    {
        private ToastNotificationParametersViewModel _notificationParametersViewModel;

        public ToastNotificationParametersViewModel NotificationParametersViewModel
        {
            get => _notificationParametersViewModel;
            private set => SetProperty(ref _notificationParametersViewModel, value);
        }

        public ToastNotificationViewModel(ToastNotificationModel model) : base(model)
        {
            NotificationParametersViewModel = new ToastNotificationParametersViewModel(model.Parameters);
        }

        public override void Update(NotificationModelBase model)
        {
            // A model that is not a ToastNotificationModel is ignored without error, and the
            // current state is kept.
            if (model is not ToastNotificationModel toastNotificationModel) return;
            LatestModel = toastNotificationModel;
            // A new instance goes through the private setter, so a change is raised and views
            // bound to the parameters refresh.
            NotificationParametersViewModel
                = new ToastNotificationParametersViewModel(toastNotificationModel.Parameters);
        }
    }
}
