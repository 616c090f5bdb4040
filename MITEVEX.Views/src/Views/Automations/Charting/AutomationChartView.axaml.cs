/*
 * Code-behind for an Avalonia user control that only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Charting;

public partial class AutomationChartView : UserControl
{
    public AutomationChartView()
    {
        InitializeComponent();
    }
}
