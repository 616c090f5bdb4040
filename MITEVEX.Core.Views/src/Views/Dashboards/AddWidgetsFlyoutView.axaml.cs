using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.Dashboards;

public partial class AddWidgetsFlyoutView : UserControl
{
    public AddWidgetsFlyoutView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}
