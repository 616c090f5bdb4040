/*
 * Code-behind for a settings view derived from BaseSettingView; constructing it only runs
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views;

public partial class GroupedSettingsView : BaseSettingView
{
    public GroupedSettingsView()
    {
        InitializeComponent();
    }
}
