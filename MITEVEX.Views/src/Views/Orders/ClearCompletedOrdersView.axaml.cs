/*
 * Avalonia user control code-behind whose constructor only loads the layout from its markup.
 */
using Avalonia.Controls;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Views.Views.Orders
{
    public partial class ClearCompletedOrdersView : UserControl
    {
        public ClearCompletedOrdersView()
        {
            InitializeComponent();
        }
    }
}
