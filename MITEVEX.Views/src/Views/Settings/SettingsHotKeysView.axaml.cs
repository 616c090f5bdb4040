/*
 * Avalonia user control whose constructor only builds its content from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Settings
{
    public partial class SettingsHotKeysView : UserControl
    {
        public SettingsHotKeysView()
        {
            InitializeComponent();
        }
    }
}
