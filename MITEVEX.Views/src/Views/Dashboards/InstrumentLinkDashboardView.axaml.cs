using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dashboards;

public partial class InstrumentLinkDashboardView : UserControl
{
    public InstrumentLinkDashboardView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}
