using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Parameters;

public partial class POVParametersView : UserControl
{
    public POVParametersView()
    {
        InitializeComponent(true);
    }
}
