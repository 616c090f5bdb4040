using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Cells;

public partial class UIAlgoRepresentationDisplayStateCellView : UserControl
{
    public UIAlgoRepresentationDisplayStateCellView()
    {
        // Loads the markup, bound to the grid's cell for the algo row.
        InitializeComponent();
    }
}
