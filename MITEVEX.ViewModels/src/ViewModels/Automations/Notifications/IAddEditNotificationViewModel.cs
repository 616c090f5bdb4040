/*
 * A disposable notification editor that creates notification parameters for the given automation
 * parameters.
 */
using MITEVEX.Models.EngineModels.Automations;
using System;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public interface IAddEditNotificationViewModel : IDisposable
    {
        NotificationParametersViewModelBase CreateNotificationParameters(AutomationParameters automationParameters);
    }
}
