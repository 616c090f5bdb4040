using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.Dashboards.Templates;

public partial class DashboardTemplateSelectorItemView : UserControl
{
    public DashboardTemplateSelectorItemView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}
