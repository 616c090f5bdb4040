using Avalonia.Controls;

namespace MITEVEX.Views.Views.Settings;

public partial class ClosePositionWithAlgoTemplateView : UserControl
{
    public ClosePositionWithAlgoTemplateView()
    {
        InitializeComponent();
    }
}
