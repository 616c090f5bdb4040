using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orders;

/// <summary>
/// The orders document body: the orders grid with an empty-state placeholder.
/// </summary>
public partial class OrdersDocumentView : UserControl
{
    public OrdersDocumentView()
    {
        // Builds the grid with an empty-state overlay; DataContext must be
        // OrdersDocumentViewModel.
        InitializeComponent();
    }
}
