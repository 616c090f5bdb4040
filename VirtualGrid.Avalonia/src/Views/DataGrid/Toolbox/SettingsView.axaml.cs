/*
 * Code-behind for a settings user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace VirtualGrid.Avalonia.Views.DataGrid.Toolbox
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
