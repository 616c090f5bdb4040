using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Cells
{
    public partial class UIAlgoRepresentationSymbolDisplayCellView : UserControl
    {
        /// <summary>
        /// Loads the XAML layout; its bindings expect a UIAlgoRepresentationLayout DataContext.
        /// </summary>
        public UIAlgoRepresentationSymbolDisplayCellView() => InitializeComponent();
    }
}
