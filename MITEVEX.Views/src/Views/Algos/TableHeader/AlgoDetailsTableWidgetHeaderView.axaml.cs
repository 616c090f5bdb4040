using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.TableHeader;

public partial class AlgoDetailsTableWidgetHeaderView : UserControl
{
    public AlgoDetailsTableWidgetHeaderView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}
