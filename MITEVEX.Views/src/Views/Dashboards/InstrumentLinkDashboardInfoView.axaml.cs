/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dashboards;

public partial class InstrumentLinkDashboardInfoView : UserControl
{
    public InstrumentLinkDashboardInfoView()
    {
        // Builds the controls declared in the paired .axaml file.
        InitializeComponent();
    }
}
