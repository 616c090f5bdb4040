/*
 * Avalonia user control code-behind whose constructor only loads the control's XAML-defined
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Behaviors;

namespace MITEVEX.Views.Views.Automations.Cells;

public partial class UIAutomationRepresentationActionHeaderTextCellView : UserControl
{
    public UIAutomationRepresentationActionHeaderTextCellView()
    {
        // Builds the controls declared in markup; without it the cell renders empty.
        this.InitializeComponent();
    }
}
