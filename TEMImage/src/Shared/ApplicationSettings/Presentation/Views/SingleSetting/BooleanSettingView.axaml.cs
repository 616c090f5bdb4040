/*
 * Declares a view derived from BaseSettingView that adds no behavior of its own.
 */
using TEMImage.Shared.ApplicationSettings.Presentation.Views;
using Avalonia.Controls;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

public partial class BooleanSettingView : BaseSettingView
{
    public BooleanSettingView()
    {
        // Loads the view's paired axaml layout.
        InitializeComponent();
    }
}
