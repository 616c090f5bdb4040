/*
 * Code-behind for a settings view whose layout comes from its markup.
 */
namespace TEMImage.Shared.ApplicationSettings.Presentation.Views;

public partial class GroupBoxSettingsView : BaseSettingView
{
    public GroupBoxSettingsView()
    {
        // Builds the controls from the markup; they don't exist before this call.
        InitializeComponent();
    }
}
