/*
 * Code-behind for a settings view built on BaseSettingView; its constructor only loads the layout
 * declared in the markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using CommunityToolkit.Mvvm.Input;



namespace TEMImage.Shared.ApplicationSettings.Presentation.Views
{
    /// <summary>
    /// Interaction logic for SettingsControl.axaml
    /// </summary>
    public partial class SettingsControl : BaseSettingView
    {
        public SettingsControl()
        {
            // Builds this control's visual tree from its AXAML markup.
            InitializeComponent();
        }
    }
}
