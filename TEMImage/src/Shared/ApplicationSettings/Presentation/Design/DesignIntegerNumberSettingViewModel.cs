/*
 * Sample integer setting over a fake int of 12. In the base, the Int32 type code selects Integer
 * parsing and the N0 format.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

public class DesignIntegerNumberSettingViewModel : SingleNumericSettingViewModel
{
    public DesignIntegerNumberSettingViewModel() :base(new DesignISetting<int>(12, "Design setting"), "int number setting setting", "Some integer setting description", typeof(int), double.MinValue, double.MaxValue, 1)
    {
    }
}
