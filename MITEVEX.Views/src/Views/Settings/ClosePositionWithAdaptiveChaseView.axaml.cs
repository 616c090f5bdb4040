using Avalonia.Controls;

namespace MITEVEX.Views.Views.Settings;

public partial class ClosePositionWithAdaptiveChaseView : UserControl
{
    public ClosePositionWithAdaptiveChaseView()
    {
        InitializeComponent();
    }
}
