/*
 * Base for notification view models: it holds the last model received, and each subclass's Update
 * replaces that model and rebuilds its own display state.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels.Automations.Notifications;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public abstract class NotificationViewModelBase : ViewModelBase
    {
        public NotificationModelBase LatestModel { get; protected set; }

        public abstract void Update(NotificationModelBase model);


        public NotificationViewModelBase(NotificationModelBase model)
        {
            LatestModel = model;
        }
    }
}
