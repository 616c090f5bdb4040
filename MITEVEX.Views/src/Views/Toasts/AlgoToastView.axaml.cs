using Avalonia.Controls;

namespace MITEVEX.Views.Views.Toasts;

public partial class AlgoToastView : UserControl
{
    public AlgoToastView()
    {
        InitializeComponent();
    }
}
