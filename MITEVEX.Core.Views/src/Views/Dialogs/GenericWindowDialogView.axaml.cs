using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.Dialogs;

public partial class GenericWindowDialogView : UserControl
{
    public GenericWindowDialogView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}
