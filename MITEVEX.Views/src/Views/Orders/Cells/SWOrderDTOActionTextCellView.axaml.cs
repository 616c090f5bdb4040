/*
 * Avalonia user control whose constructor builds its layout from the paired XAML markup through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orders.Cells;

public partial class SWOrderDTOActionTextCellView : UserControl
{
    public SWOrderDTOActionTextCellView()
    {
        InitializeComponent();
    }
}
