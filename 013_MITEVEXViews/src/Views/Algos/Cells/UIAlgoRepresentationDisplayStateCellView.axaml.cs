using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Cells;

public partial class UIAlgoRepresentationDisplayStateCellView : UserControl
{
    public UIAlgoRepresentationDisplayStateCellView()
    {
        // Loads the markup, whose compiled bindings expect a UIAlgoRepresentationCellViewModel
        // DataContext.
        InitializeComponent();
    }
}
