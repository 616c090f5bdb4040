using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Conditions;

public partial class ConditionStatsView : UserControl
{
    public ConditionStatsView()
    {
        // Loads the paired axaml; it shows the stats of the condition view model it sits in.
        InitializeComponent();
    }
}
