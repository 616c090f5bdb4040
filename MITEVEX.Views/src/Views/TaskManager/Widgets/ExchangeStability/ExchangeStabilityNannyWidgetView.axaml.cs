using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.ExchangeStability;

public partial class ExchangeStabilityNannyWidgetView : UserControl
{
    public ExchangeStabilityNannyWidgetView()
    {
        InitializeComponent();
    }
}
