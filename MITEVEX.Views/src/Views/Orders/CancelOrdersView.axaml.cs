/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orders;

public partial class CancelOrdersView : UserControl {
    public CancelOrdersView() {
        InitializeComponent();
    }
}
