/*
 * Window whose content is built from its XAML by InitializeComponent.
 */
using Avalonia.Controls;

namespace SytaZa.Backend.Avalonia.Window.Views
{
    public partial class MainWindowsView : global::Avalonia.Controls.Window
    {
        public MainWindowsView()
        {
            InitializeComponent();
        }
    }
}
