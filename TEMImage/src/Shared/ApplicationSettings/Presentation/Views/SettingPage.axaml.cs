/*
 * Code-behind for a settings page derived from BaseSettingView, whose constructor loads the paired
 * markup through AvaloniaXamlLoader.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views
{
    public partial class SettingPage : BaseSettingView
    {
        public SettingPage()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
