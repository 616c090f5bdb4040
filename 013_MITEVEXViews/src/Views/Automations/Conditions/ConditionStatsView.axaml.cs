using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Conditions;

public partial class ConditionStatsView : UserControl
{
    public ConditionStatsView()
    {
        // Loads the paired axaml, whose compiled bindings expect a ConditionStatsViewModel
        // DataContext.
        InitializeComponent();
    }
}
