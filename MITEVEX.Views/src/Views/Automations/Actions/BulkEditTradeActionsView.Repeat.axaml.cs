/*
 * Avalonia user control whose constructor builds its layout from paired markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Actions;

public partial class BulkEditTradeActionsView : UserControl
{
    public BulkEditTradeActionsView()
    {
        // Loads the markup-declared controls; runs before anything touches them.
        InitializeComponent();
    }
}
