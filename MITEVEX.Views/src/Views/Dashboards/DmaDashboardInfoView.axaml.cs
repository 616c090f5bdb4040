/*
 * Code-behind for an Avalonia user control whose constructor only builds its XAML-defined content.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dashboards;

public partial class DmaDashboardInfoView : UserControl
{
    public DmaDashboardInfoView()
    {
        InitializeComponent();
    }
}
