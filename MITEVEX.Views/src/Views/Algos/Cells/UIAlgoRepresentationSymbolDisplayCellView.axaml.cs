using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Cells
{
    public partial class UIAlgoRepresentationSymbolDisplayCellView : UserControl
    {
        /// <summary>
        /// Loads the XAML layout; bound to the grid's cell for the algo row.
        /// </summary>
        public UIAlgoRepresentationSymbolDisplayCellView() => InitializeComponent();
    }
}
