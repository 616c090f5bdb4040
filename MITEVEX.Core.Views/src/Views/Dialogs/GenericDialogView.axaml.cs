using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.Dialogs;

public partial class GenericDialogView : UserControl
{
    public GenericDialogView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}
