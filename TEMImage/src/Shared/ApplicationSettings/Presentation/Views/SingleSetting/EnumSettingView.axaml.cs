/*
 * Declares a BaseSettingView subclass whose code-behind only loads its markup.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.Views;
using Avalonia.Controls;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

public partial class EnumSettingView : BaseSettingView
{
    public EnumSettingView()
    {
        // Instantiates the layout described by the paired axaml.
        InitializeComponent();
    }
}
