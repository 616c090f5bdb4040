/*
 * Avalonia user control code-behind whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views
{
    public partial class CurrencyValueCellView : UserControl
    {
        public CurrencyValueCellView()
        {
            this.InitializeComponent();
        }
    }
}
