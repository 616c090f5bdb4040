using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.ExchangeStability;

public partial class ExchangeStabilityNannyView : UserControl
{
    public ExchangeStabilityNannyView()
    {
        InitializeComponent();
    }
}
