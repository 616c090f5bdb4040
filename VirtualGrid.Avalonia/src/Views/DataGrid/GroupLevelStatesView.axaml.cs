using Avalonia.Controls;

namespace VirtualGrid.Avalonia.Views.DataGrid;

public partial class GroupLevelStatesView : UserControl
{
    public GroupLevelStatesView()
    {
        InitializeComponent();
    }
}
