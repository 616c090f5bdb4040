using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.DataGrid.Columns;

public partial class ChooseColumnsDialogView : UserControl
{
    public ChooseColumnsDialogView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}
