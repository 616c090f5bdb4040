/*
 * Sample enum setting over a fake DesignEnum holding Some. Its option list is built from the
 * DesignEnum type by the base constructor.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

public class DesignEnumSettingViewModel : SingleEnumSettingViewModel
{
    public DesignEnumSettingViewModel() : base(new DesignISetting<DesignEnum>(DesignEnum.Some, "Design setting"), "Enum setting", "Some Enum setting description", typeof(DesignEnum))
    {
    }
}
