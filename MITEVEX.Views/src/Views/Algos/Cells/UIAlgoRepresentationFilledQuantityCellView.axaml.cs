/*
 * Avalonia user control code-behind whose constructor only loads the paired XAML layout.
 */
using Avalonia.Controls;
namespace MITEVEX.Views.Views.Algos.Cells
{
    public partial  class UIAlgoRepresentationFilledQuantityCellView : UserControl
    {
        public UIAlgoRepresentationFilledQuantityCellView()
        {
            // Without this call the control would show no XAML-defined content.
            this.InitializeComponent();
        }
    }
}
