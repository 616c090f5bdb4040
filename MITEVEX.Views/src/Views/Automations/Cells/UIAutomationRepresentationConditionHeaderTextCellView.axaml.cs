using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Cells;

public partial class UIAutomationRepresentationConditionHeaderTextCellView : UserControl
{
    public UIAutomationRepresentationConditionHeaderTextCellView()
    {
        // Loads the XAML layout, whose bindings all read from the cell's row value.
        InitializeComponent();
    }
}
