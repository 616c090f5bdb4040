using System.Collections.ObjectModel;
using System.Windows.Input;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.ViewModels.Settings;

/// <summary>
/// The Toast Notifications page: do-not-disturb, how many toasts show at once, and where they appear. The values live on the settings dialog's SettingsViewModel, which saves them;
/// this page reads and writes them there under the names its view binds.
/// </summary>
public sealed class SettingsToastNotificationsViewModel : SettingsPageViewModel
{
    public SettingsToastNotificationsViewModel(SettingsViewModel settings)
        : base(settings, [("ToastNotificationDoNotDisturb", "IsDoNotDisturbEnabled"), ("MaxToastNotificationCount", "MaxToastCount")])
    {
    }

    public bool IsDoNotDisturbEnabled
    {
        get => Settings.ToastNotificationDoNotDisturb;
        set => Settings.ToastNotificationDoNotDisturb = value;
    }

    public int MaxToastCount
    {
        get => Settings.MaxToastNotificationCount;
        set => Settings.MaxToastNotificationCount = value;
    }

    public ICommand ResetToastPositionCommand => Settings.ResetToastPlacementCommand;
}
