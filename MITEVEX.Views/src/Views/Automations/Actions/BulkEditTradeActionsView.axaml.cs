/*
 * Code-behind for an Avalonia user control; its constructor only loads the control's markup
 * layout.
 */
using Avalonia.Controls;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.Views.Views.Automations.Actions;

public partial class BulkEditTradeActionsView : UserControl
{
    public BulkEditTradeActionsView()
    {
        InitializeComponent();
    }
}
