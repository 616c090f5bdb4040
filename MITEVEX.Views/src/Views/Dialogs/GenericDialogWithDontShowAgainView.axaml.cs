using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dialogs;

public partial class GenericDialogWithDontShowAgainView : UserControl
{
    public GenericDialogWithDontShowAgainView()
    {
        InitializeComponent();
    }
}
