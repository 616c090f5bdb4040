/*
 * Sample grouped setting with three children (string, decimal and boolean) and no integer sample.
 * It is built with null and two false flags.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

public class DesignGroupedSettingViewModel : GroupedSettingsViewModel
{
    public DesignGroupedSettingViewModel() : base("Grouped setting", "Some Grouped description", null, false, false)
    {
        Settings.Add(new DesignStringSettingViewModel());
        Settings.Add(new DesignDecimalNumberSettingViewModel());
        Settings.Add(new DesignBooleanSettingViewModel());
    }
}
