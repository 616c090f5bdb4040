/*
 * Code-behind for a header view derived from BaseSettingView, with no behaviour beyond loading its
 * layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views;

public partial class SectionHeaderView : BaseSettingView
{
    public SectionHeaderView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// AvaloniaXamlLoader.Load(this) fills this instance from its matching XAML markup.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
