using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.Dialogs;

public partial class LoadingDialogView : UserControl
{
    public LoadingDialogView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}
