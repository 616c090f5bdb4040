/*
 * Sample group box holding the same four sample settings as the expandable group. Both trailing
 * constructor flags are true here, while the grouped sample passes false.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

public class DesignGroupBoxSettingsViewModel : GroupBoxSettingsViewModel
{
    public DesignGroupBoxSettingsViewModel() :base("Group box setting", "Some Group box description", true, true)
    {
        Settings.Add(new DesignStringSettingViewModel());
        Settings.Add(new DesignDecimalNumberSettingViewModel());
        Settings.Add(new DesignIntegerNumberSettingViewModel());
        Settings.Add(new DesignBooleanSettingViewModel());
    }
}
