using System.Collections.ObjectModel;
using System.Windows.Input;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.Settings;

/// <summary>
/// The Hot Keys page. The values live on the settings dialog's SettingsViewModel, which saves them;
/// this page reads and writes them there under the names its view binds.
/// </summary>
public sealed class SettingsHotKeysViewModel : SettingsPageViewModel
{
    public SettingsHotKeysViewModel(SettingsViewModel settings)
        : base(settings, [("HotKeysEnabled", "IsHotKeysEnabled")])
    {
    }

    public bool IsHotKeysEnabled
    {
        get => Settings.HotKeysEnabled;
        set => Settings.HotKeysEnabled = value;
    }
}
