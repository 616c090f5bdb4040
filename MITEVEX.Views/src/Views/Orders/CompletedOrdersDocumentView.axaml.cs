using Avalonia.Controls;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Views.Views.Orders
{
    /// <summary>
    /// Host view for the completed orders document. A wrapper Panel holds both the
    /// <see cref="OrdersGridView"/> and an <see cref="EmptyState"/> overlay that is shown
    /// when there are no completed orders.
    /// </summary>
    public partial class CompletedOrdersDocumentView : UserControl
    {
        public CompletedOrdersDocumentView()
        {
            // The overlay is the later Panel child, so it draws above the grid whenever
            // Orders.Source.IsEmpty is true.
            InitializeComponent();
        }
    }
}
