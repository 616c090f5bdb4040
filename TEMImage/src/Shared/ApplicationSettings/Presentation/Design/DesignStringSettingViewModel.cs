/*
 * Sample string setting. Because string is a reference type, the base marks it nullable and shows
 * the optional watermark.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

public class DesignStringSettingViewModel : SingleSettingViewModel
{
    public DesignStringSettingViewModel() : base(new DesignISetting<string>("string value", "Design setting"), "String setting", "Some string setting description") { }
}
