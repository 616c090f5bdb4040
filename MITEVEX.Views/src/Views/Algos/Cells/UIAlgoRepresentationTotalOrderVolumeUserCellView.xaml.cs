using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Cells;

public partial class UIAlgoRepresentationTotalOrderVolumeUserCellView : UserControl
{
    /// <summary>
    /// Loads the paired AXAML; bound to the grid's cell for the algo row.
    /// </summary>
    public UIAlgoRepresentationTotalOrderVolumeUserCellView()
        => InitializeComponent();
}
