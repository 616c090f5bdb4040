/*
 * Declares another BaseSettingView subclass whose content is defined entirely by its markup.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.Views;
using Avalonia.Controls;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

public partial class ColorSettingView : BaseSettingView
{
    public ColorSettingView()
    {
        // Builds the controls declared in the axaml file.
        InitializeComponent();
    }
}
