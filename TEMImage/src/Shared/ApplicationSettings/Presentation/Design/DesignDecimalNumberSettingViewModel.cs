/*
 * Sample numeric setting over a fake double of 12.2 that is declared as decimal, with step 1. The
 * base turns the double.MinValue and double.MaxValue bounds into decimal.MinValue and
 * decimal.MaxValue, so no range hint appears.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

public class DesignDecimalNumberSettingViewModel : SingleNumericSettingViewModel
{
    public DesignDecimalNumberSettingViewModel() :base(new DesignISetting<double>(12.2, "Design setting"), "decimal number setting setting", "Some decimal setting description", typeof(decimal), double.MinValue, double.MaxValue, 1)
    {
    }
}
