using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.Dashboards;

public partial class WidgetInfoView : UserControl
{
    public WidgetInfoView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}
