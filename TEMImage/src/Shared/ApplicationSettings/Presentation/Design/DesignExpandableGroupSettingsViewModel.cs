/*
 * Sample expandable group filled, in order, with the string, decimal, integer and boolean sample
 * settings. It passes null as the third base constructor argument.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

public class DesignExpandableGroupSettingsViewModel : ExpandableGroupSettingsViewModel
{
    public DesignExpandableGroupSettingsViewModel() :base("Expandable Group box setting", "Some Group box description", null)
    {
        Settings.Add(new DesignStringSettingViewModel());
        Settings.Add(new DesignDecimalNumberSettingViewModel());
        Settings.Add(new DesignIntegerNumberSettingViewModel());
        Settings.Add(new DesignBooleanSettingViewModel());
    }
}
