using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Cells;

/// <summary>
/// The automations grid's Action cell: the row's action button (enable, suspend, resume, run
/// actions, load accounts, delete), as the automation details pane shows it.
/// </summary>
public partial class UIAutomationRepresentationButtonActionTextCellView : UserControl
{
    public UIAutomationRepresentationButtonActionTextCellView()
    {
        InitializeComponent();
    }
}
