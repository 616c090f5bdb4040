using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.Dialogs;

public partial class TextMessageView : UserControl
{
    public TextMessageView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}
