/*
 * Code-behind for the expandable group view; construction only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views;

public partial class ExpandableGroupSettingsView : BaseSettingView
{
    public ExpandableGroupSettingsView()
    {
        InitializeComponent();
    }
}
