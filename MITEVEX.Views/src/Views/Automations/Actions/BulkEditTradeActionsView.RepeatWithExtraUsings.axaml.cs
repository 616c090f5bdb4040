/*
 * Declares an Avalonia user control whose constructor loads the layout defined in its markup.
 */
using Avalonia.Interactivity;
using MITEVEX.ViewModels.ViewModels.Automations;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace MITEVEX.Views.Views.Automations.Actions;

public partial class BulkEditTradeActionsView : UserControl
{
    public BulkEditTradeActionsView()
    {
        // Builds the controls declared in the matching axaml markup; without this call the view
        // renders empty.
        InitializeComponent();
    }
}
