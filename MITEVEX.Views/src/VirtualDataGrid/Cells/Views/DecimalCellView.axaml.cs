/*
 * Avalonia user control whose constructor just builds its content from the paired markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class DecimalCellView : UserControl
{
    public DecimalCellView()
    {
        InitializeComponent();
    }
}
