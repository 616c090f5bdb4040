/*
 * Sample boolean setting view model whose fake backing setting starts at true, so a view can be
 * shown with fixed placeholder text.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

public class DesignBooleanSettingViewModel : SingleSettingViewModel
{
    public DesignBooleanSettingViewModel() : base(new DesignISetting<bool>(true, "Design setting"), "Boolean setting", "Some boolean setting description") { }
}
