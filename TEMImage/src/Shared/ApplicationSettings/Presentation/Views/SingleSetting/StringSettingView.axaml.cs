/*
 * Code-behind for the string setting view, which loads its Avalonia XAML markup when constructed.
 */
namespace TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class StringSettingView : BaseSettingView
{
    public StringSettingView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
