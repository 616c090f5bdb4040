using Avalonia.Controls;
using Avalonia.Data;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Views.Views.Orders
{
    /// <summary>
    /// Header strip for the Completed Orders grid: a "Show Algo Orders" toggle followed by
    /// the bound action bar.
    /// </summary>
    public partial class CompletedOrdersTableHeaderView : UserControl
    {
        public CompletedOrdersTableHeaderView()
        {
            // The DataContext must expose Settings.ShowAlgoOrders, bound two-way by the toggle,
            // and ActionBar.
            InitializeComponent();
        }
    }
}
