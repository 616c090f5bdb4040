using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Cells;

/// <summary>
/// The automations grid's Alerts cell: the row's alert count over its alert channels.
/// </summary>
public partial class UIAutomationRepresentationAlertHeaderTextCellView : UserControl
{
    public UIAutomationRepresentationAlertHeaderTextCellView()
    {
        InitializeComponent();
    }
}
