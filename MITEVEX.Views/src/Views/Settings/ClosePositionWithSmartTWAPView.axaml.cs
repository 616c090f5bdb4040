using Avalonia.Controls;

namespace MITEVEX.Views.Views.Settings;

public partial class ClosePositionWithSmartTWAPView : UserControl
{
    public ClosePositionWithSmartTWAPView()
    {
        InitializeComponent();
    }
}
