using Avalonia.Controls;

namespace MITEVEX.Views.Views;

public partial class DetailsDialogView : UserControl
{
    public DetailsDialogView()
    {
        InitializeComponent();
    }
}
