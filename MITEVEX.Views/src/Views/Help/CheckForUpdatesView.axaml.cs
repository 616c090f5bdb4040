using Avalonia.Controls;

namespace MITEVEX.Views.Views.Help;

public partial class CheckForUpdatesView : UserControl
{
    public CheckForUpdatesView()
    {
        InitializeComponent();
    }
}
