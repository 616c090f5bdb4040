/*
 * Defines an Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Settings
{
    public partial class SettingsInputBoxesView : UserControl
    {
        public SettingsInputBoxesView()
        {
            // Loads the markup-defined children; named controls exist only after this call.
            InitializeComponent();
        }
    }
}
