/*
 * Avalonia user control code-behind whose constructor just loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views
{
    public partial class PrivateEditableCurrencyCellView : UserControl
    {
        public PrivateEditableCurrencyCellView()
        {
            // Builds the controls declared in XAML; children don't exist before this.
            InitializeComponent();
        }
    }
}
