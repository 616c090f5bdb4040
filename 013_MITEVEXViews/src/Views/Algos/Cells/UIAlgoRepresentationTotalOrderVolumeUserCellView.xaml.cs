using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Cells;

public partial class UIAlgoRepresentationTotalOrderVolumeUserCellView : UserControl
{
    /// <summary>
    /// Loads the paired AXAML; its compiled bindings expect a UIUADataRepresentationVM context.
    /// </summary>
    public UIAlgoRepresentationTotalOrderVolumeUserCellView()
        => InitializeComponent();
}
